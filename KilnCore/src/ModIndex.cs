namespace Kiln.Core;

/// <summary>
/// Tells which project and version an installed mod file is, by its content: Modrinth by SHA-1,
/// then CurseForge by fingerprint for the files Modrinth doesn't know; and finds and applies their
/// updates.
/// </summary>
public static class ModIndex
{
    /// <summary>One file; Project and Version stay null when no catalog knows it.</summary>
    public sealed record Entry(string File, string Sha1, Modrinth.Project? Project, Modrinth.Version? Version);

    public sealed record Update(string File, Modrinth.Version Latest);

    /// <summary>An entry for every file that could be read, keyed by its path.</summary>
    public static async Task<IDictionary<string, Entry>> Identify(IReadOnlyList<string> files)
    {
        // Hashing whole jars is slow, so it runs off the caller's (UI) thread.
        var hashes = await Task.Run(() => files.Select(f => (File: f, Sha1: Hash.Sha1File(f))).Where(x => x.Sha1 is not null).ToList());
        var result = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        var found = await Modrinth.VersionsByHash(hashes.Select(h => h.Sha1!).Distinct().ToList());
        var versions = found.Select(kv => (kv.Key, Version: Modrinth.ParseVersion(kv.Value))).Where(x => x.Version is not null).ToDictionary(x => x.Key, x => x.Version!);
        var projects = (await Modrinth.ProjectsByIds(versions.Values.Select(v => v.ProjectId).Distinct().ToList())).ToDictionary(p => p.Id);
        foreach (var (file, sha1) in hashes)
        {
            var v = versions.GetValueOrDefault(sha1!);
            var p = v is null ? null : projects.GetValueOrDefault(v.ProjectId);
            // ProjectsByIds leaves the page address empty; the slug is enough for Modrinth to find it.
            if (p is not null) p.PageUrl ??= "https://modrinth.com/project/" + p.Slug;
            result[file] = new Entry(file, sha1!, p, v);
        }

        // CurseForge is only a second chance for names and icons: when it fails the files simply
        // stay unidentified.
        var unknown = result.Values.Where(e => e.Project is null).ToList();
        if (unknown.Count == 0) return result;
        try
        {
            var prints = await Task.Run(() => unknown.ToDictionary(e => e.File, e => CurseForge.Fingerprint(File.ReadAllBytes(e.File))));
            var matched = await CurseForge.Match(prints.Values.Distinct().ToList());
            var ids = matched.Values.Select(v => int.Parse(v.ProjectId.Replace("cf-", ""))).Distinct().ToList();
            var cfProjects = await CurseForge.ProjectsByIds(ids);
            foreach (var e in unknown)
                if (matched.TryGetValue(prints[e.File], out var v) && cfProjects.TryGetValue(int.Parse(v.ProjectId.Replace("cf-", "")), out var p))
                    result[e.File] = e with { Project = p.project, Version = v };
        }
        catch (Exception ex) { Log.log("[ModIndex] CurseForge 识别失败：" + ex.Friendly()); }
        return result;
    }

    /// <summary>The newest Modrinth version for the game version and loader, for each entry that has a newer one.</summary>
    public static async Task<IEnumerable<Update>> Updates(IReadOnlyList<Entry> entries, string gameVersion, string? loader)
    {
        var known = entries.Where(e => e.Version?.SourceKind == Modrinth.Source.Modrinth).ToList();
        var latest = await Modrinth.LatestByHash(known.Select(e => e.Sha1).Distinct().ToList(), gameVersion, loader);
        // An older "latest" (the installed file is a newer beta, say) is no update.
        return known.Where(e => latest.TryGetValue(e.Sha1, out var v) && v.Id != e.Version!.Id && v.Published > e.Version.Published)
            .Select(e => new Update(e.File, latest[e.Sha1])).ToList();
    }

    /// <summary>
    /// Downloads the new file beside the old one and then removes the old one, so a failed
    /// download leaves the mod as it was. A disabled mod's new file is disabled too.
    /// </summary>
    public static async Task Apply(Update update, Job job)
    {
        bool disabled = update.File.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
        var v = update.Latest;
        var dest = Path.Combine(Path.GetDirectoryName(update.File)!, v.FileName + (disabled ? ".disabled" : ""));
        await Downloader.Run([new DownloadItem(v.FileUrl, dest, v.Sha1, v.Size)], job);
        if (!string.Equals(dest, update.File, StringComparison.OrdinalIgnoreCase)) File.Delete(update.File);
    }
}
