/*
 * Lists OptiFine and LiteLoader builds for a game version and downloads a chosen one into a mods
 * folder. Each class reads its list from the BMCLAPI mirror and turns entries into Version
 * records, dropping those missing required fields. Install reduces the listed file name to a bare
 * name inside mods and hands one DownloadItem to Downloader.Run with hash checking. OptiFine first
 * tries to scrape a direct link from its own site and keeps the mirror as the fallback.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Kiln.Core;

/// <summary>OptiFine, through BMCLAPI's mirror of its version list.</summary>
public static class OptiFine
{
    public sealed record Version(string Game, string Type, string Patch, string Filename, string? Forge)
    {
        public string Id => Filename;
        /// <summary>
        /// ToLowerInvariant makes the check case-insensitive, so "pre1" and "Pre1" both count as
        /// previews; Display turns Type "HD_U" with Patch "G5" into "HD U G5".
        /// </summary>
        public bool IsPreview => Patch.ToLowerInvariant().StartsWith("pre");
        public string Display => Type.Replace("_", " ") + " " + Patch;
    }

    /// <summary>Releases before previews, newest patch first within each.</summary>
    public static async Task<IReadOnlyList<Version>> Versions(string game)
    {
        var data = await Net.json(["https://bmclapi2.bangbang93.com/optifine/" + game]);
        var all = new List<Version>();
        foreach (var n in data.Array)
        {
            var type = n["type"].String;
            var patch = n["patch"].String;
            var file = n["filename"].String;
            // Entries without type, patch or filename are skipped, and a missing mcversion falls
            // back to the requested game.
            if (type != null && patch != null && file != null)
                all.Add(new Version(n["mcversion"].String ?? game, type, patch, file, n["forge"].String));
        }
        // Non-previews get key 0 and previews key 1, so releases come first; within each group
        // patches are ordered descending by Updater.NumericCompare.
        return all.OrderBy(v => v.IsPreview ? 1 : 0)
            .ThenByDescending(v => v.Patch, Comparer<string>.Create(Updater.NumericCompare))
            .ToList();
    }

    /// <summary>
    /// OptiFine's download page is asked first for the link to the jar; the mirror is the fallback.
    /// </summary>
    public static async Task Install(Version v, string mods, Job? job = null)
    {
        var urls = new List<string>();
        try
        {
            var page = Encoding.UTF8.GetString(await Net.data(["https://optifine.net/adloadx?f=" + v.Filename], 12));
            var link = Regex.Match(page, @"downloadx\?f=[^'""\s]+");
            // The page embeds the link HTML-escaped, so &amp; must become & or the query string
            // breaks.
            if (link.Success) urls.Add("https://optifine.net/" + link.Value.Replace("&amp;", "&"));
        }
        catch { }
        // The mirror is appended last, so urls[0] is the scraped link when one was found and the
        // mirror otherwise.
        urls.Add($"https://bmclapi2.bangbang93.com/optifine/{v.Game}/{v.Type}/{v.Patch}");
        var item = new DownloadItem(urls[0], Target(mods, v.Filename), kind: Net.Kind.File) { Urls = urls };
        await Downloader.Run([item], job, checkHash: true);
    }

    /// <summary>The jar's place directly inside mods, whatever folders the listed name carries.</summary>
    private static string Target(string mods, string name)
    {
        var file = Path.GetFileName(name);
        // GetFileName keeps only the last segment, so "a/b/x.jar" becomes "x.jar"; an empty name,
        // "." or ".." would resolve to mods itself or its parent, so those throw.
        if (file.Length == 0 || file == "." || file == "..")
            throw new InvalidDataException("Invalid file name: " + name);
        return Path.Combine(mods, file);
    }
}

/// <summary>LiteLoader, through the same mirror.</summary>
public static class LiteLoader
{
    public sealed record Version(string Game, string VersionString, string File, string? Md5)
    {
        public string Id => VersionString;
    }

    public static async Task<IReadOnlyList<Version>> Versions(string game)
    {
        var data = await Net.data(["https://bmclapi2.bangbang93.com/liteloader/list?mcversion=" + game]);
        if (data.Length == 0) return Array.Empty<Version>();
        var n = Json.TryParse(data) ?? Json.Null;
        // The mirror may answer with an array or a single object; an object becomes a one-element
        // list, and anything else, including unparsable data, gives no entries.
        var nodes = n.Array.Count > 0 ? n.Array : n.Object.Count > 0 ? [n] : Array.Empty<Json>();
        var all = new List<Version>();
        foreach (var b in nodes)
        {
            if (b["version"].String is not { } v) continue;
            // Without build.file the name defaults to "liteloader-<version>.jar", and the hash may
            // stay null.
            all.Add(new Version(b["mcversion"].String ?? game, v,
                b["build"]["file"].String ?? "liteloader-" + v + ".jar", b["hash"].String));
        }
        return all;
    }

    public static async Task Install(Version v, string mods, Job? job = null)
    {
        // The download is requested by version string alone; File only decides where the jar is
        // saved.
        var item = new DownloadItem(
            "https://bmclapi2.bangbang93.com/liteloader/download?version=" + v.VersionString,
            Target(mods, v.File), kind: Net.Kind.File);
        await Downloader.Run([item], job, checkHash: true);
    }

    /// <summary>The jar's place directly inside mods, whatever folders the listed name carries.</summary>
    private static string Target(string mods, string name)
    {
        var file = Path.GetFileName(name);
        if (file.Length == 0 || file == "." || file == "..")
            throw new InvalidDataException("Invalid file name: " + name);
        return Path.Combine(mods, file);
    }
}
