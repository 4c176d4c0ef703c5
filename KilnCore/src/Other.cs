using System.IO.Compression;

namespace Kiln.Core;

/// <summary>Zip helpers for the few spots that read one file out of an archive.</summary>
public static class Zip
{
    /// <summary>
    /// Unpacks a whole archive. Empty, . and .. segments and drive roots are dropped from each
    /// entry name, so no entry lands outside dest.
    /// </summary>
    public static void ExtractAll(string archive, string dest)
    {
        Directory.CreateDirectory(dest);
        using var zip = ZipFile.OpenRead(archive);
        foreach (var e in zip.Entries)
        {
            // A name that reduces to nothing, such as "./" or "C:/", gives null and the entry is
            // skipped.
            var path = SafePath(dest, e.FullName);
            if (path == null) continue;
            // Directory entries end in a slash and have an empty Name; both checks catch ones
            // written with either form.
            if (e.FullName.EndsWith('/') || string.IsNullOrEmpty(e.Name)) Directory.CreateDirectory(path);
            else
            {
                // Parent folders are created first because archives need not list directory
                // entries before their files.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Existing files are overwritten, so re-extracting into the same folder succeeds.
                e.ExtractToFile(path, true);
            }
        }
    }

    /// <summary>The destination only when the name can't leave it.</summary>
    private static string? SafePath(string dest, string name)
    {
        var parts = name.Split('/', '\\').Select(s => s[(Path.GetPathRoot(s)?.Length ?? 0)..]).Where(s => s.Length > 0 && s != "." && s != "..").ToList();
        if (parts.Count == 0) return null;
        // A first segment like "C:" is a drive, dropped so Path.Combine can't treat the rest as
        // rooted.
        if (parts[0].Length == 2 && parts[0][1] == ':') parts.RemoveAt(0);
        return parts.Count == 0 ? null : Path.Combine([dest, ..parts]);
    }

    /// <summary>The entry's bytes, or nothing when it isn't there.</summary>
    public static byte[]? Read(string archive, string entryName)
    {
        // Any failure opening or reading the archive, including a missing file, yields null like a
        // missing entry.
        try
        {
            using var zip = ZipFile.OpenRead(archive);
            var e = zip.GetEntry(entryName);
            if (e == null) return null;
            using var m = new MemoryStream();
            using var s = e.Open();
            s.CopyTo(m);
            // A zero-length entry is reported as absent, so callers never see an empty array.
            return m.Length == 0 ? null : m.ToArray();
        }
        catch { return null; }
    }

    /// <summary>A single entry written to a file, creating its folder first.</summary>
    public static void Extract(string archive, string entry, string dest)
    {
        // The message comes in two languages; T.Invoke picks between them.
        var data = Read(archive, entry) ?? throw new LauncherException(T.Invoke("压缩包中缺少 " + entry, entry + " is missing from the archive"));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.WriteAllBytes(dest, data);
    }

    /// <summary>Every name in the archive, empty rather than throwing on a file that isn't one.</summary>
    public static List<string> List(string archive)
    {
        try
        {
            using var zip = ZipFile.OpenRead(archive);
            return zip.Entries.Select(e => e.FullName).ToList();
        }
        catch { return []; }
    }

    /// <summary>The Main-Class a jar's manifest declares, because that's what tells a client jar from a server's.</summary>
    public static string? MainClass(string jar)
    {
        if (Read(jar, "META-INF/MANIFEST.MF") is not { } raw) return null;
        foreach (var line in System.Text.Encoding.UTF8.GetString(raw).Split('\n'))
        {
            // Manifests use CRLF line ends, so the trailing \r is removed before matching and
            // trimming the value.
            var l = line.TrimEnd('\r');
            if (l.StartsWith("Main-Class:", StringComparison.Ordinal)) return l["Main-Class:".Length..].Trim();
        }
        return null;
    }
}

public static class ForgeKindExtensions
{
    /// <summary>The bare name a dialog or a log would show.</summary>
    public static string Id(this ForgeKind kind) => kind == ForgeKind.Forge ? "Forge" : "NeoForge";

    /// <summary>
    /// Where the installer jar lives. NeoForge's early builds sit under net.neoforged/forge with a
    /// plain forge-* jar, later ones under neoforge with a neoforge-* jar.
    /// </summary>
    public static string InstallerUrl(this ForgeKind kind, string version) => kind == ForgeKind.Forge
        ? "https://maven.minecraftforge.net/net/minecraftforge/forge/" + version + "/forge-" + version + "-installer.jar"
        : "https://maven.neoforged.net/releases/" + (ForgeInstaller.IsLegacyNeoForge(version)
            ? "net/neoforged/forge/" + version + "/forge-" + version + "-installer.jar"
            : "net/neoforged/neoforge/" + version + "/neoforge-" + version + "-installer.jar");
}
