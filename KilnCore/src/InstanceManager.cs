/*
 * Manages an installed version on disk: checking and applying a new folder name, copying a
 * version, and listing, exporting and importing its saves. Rename and Duplicate both validate the
 * name first, then move or copy the folder and call RenameContents so the json, jar and cached
 * files match the new folder name. Rename also refuses when another version's json inherits from
 * this one, and it updates the shared selected instance. ImportWorld unpacks to a temporary cache
 * folder, locates level.dat, and copies that folder into saves under a name that doesn't clash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Kiln.Core;

/// <summary>Renaming, duplicating, and worlds for an installed version.</summary>
public static class InstanceManager
{
    /// <summary>Explains why a name can't be used as a Windows folder name, null if
    /// it can.</summary>
    public static string? ValidateName(string name, string folder)
    {
        var n = name.Trim();
        if (n.Length == 0) return T.Invoke("请输入名称", "Enter a name");
        // Only the part before the first dot is checked against reserved device names, so
        // "nul.txt" and "COM1.backup" are rejected just like "nul".
        var upper = n.Split('.')[0].ToUpperInvariant();
        bool invalid = n.EndsWith('.') || n.Any(char.IsControl)
            || upper is "CON" or "PRN" or "AUX" or "NUL"
            || System.Text.RegularExpressions.Regex.IsMatch(upper, "^(COM|LPT)[1-9]$");
        if (invalid) return T.Invoke("这个名称不能用作 Windows 文件夹名",
                                     "This name can't be used as a Windows folder name");
        if (n.IndexOfAny("/\\:!*?\"<>|".ToCharArray()) >= 0 || n.StartsWith('.'))
            return T.Invoke("名称不能包含 / \\ : ! * ? \" < > | 或以 . 开头",
                            "The name can't contain / \\ : ! * ? \" < > | or start with .");
        // Callers pass instance.Folder, so a new name clashes with any version already under that
        // folder's versions directory.
        if (Directory.Exists(Path.Combine(folder, "versions", n)))
            return T.Invoke("已存在名为 " + n + " 的版本",
                            "An instance named " + n + " already exists");
        return null;
    }

    /// <summary>Names of the instances that inherit from this one.</summary>
    public static List<string> DependentsOf(McInstance instance)
    {
        var versions = Path.Combine(instance.Folder, "versions");
        var result = new List<string>();
        string[] names;
        // If the versions folder can't be listed, the list comes back empty, and Rename then
        // treats the version as having no dependents.
        try { names = Directory.GetDirectories(versions).Select(d => Path.GetFileName(d)).ToArray(); }
        catch { return result; }
        foreach (var name in names)
        {
            if (name == instance.Name) continue;
            try
            {
                // A version whose json is missing or unparsable is skipped instead of failing the
                // whole scan.
                var json = Json.Parse(File.ReadAllBytes(Path.Combine(versions, name, name + ".json")));
                if (json["inheritsFrom"].String == instance.Name) result.Add(name);
            }
            catch { }
        }
        return result;
    }

    /// <summary>Rename, moving the folder and rewriting what names it.</summary>
    public static void Rename(McInstance instance, string newName)
    {
        newName = newName.Trim();
        // The name is trimmed here as well, so the folder is moved to exactly the name that was
        // validated.
        if (ValidateName(newName, instance.Folder) is { } invalid) throw new LauncherException(invalid);
        var dependents = DependentsOf(instance);
        // Dependents name the old folder in inheritsFrom, so renaming would leave them pointing at
        // a version that no longer exists.
        if (dependents.Count > 0) throw new LauncherException(T.Invoke(
            string.Join("、", dependents) + " 依赖这个版本，不能重命名",
            string.Join(", ", dependents) + " depend on this instance, so it can't be renamed"));
        var dest = Path.Combine(instance.Folder, "versions", newName);
        // The folder is moved before its contents are renamed, so RenameContents finds the old
        // file names inside the new folder.
        Directory.Move(instance.Dir, dest);
        RenameContents(dest, instance.Name, newName, instance.VanillaVersion);
        // The selection changes only when it pointed at the renamed version.
        if (LauncherSettings.Shared.SelectedInstance == instance.Name)
            LauncherSettings.Shared.SelectedInstance = newName;
    }

    /// <summary>Duplicate under a new name, usage not copied.</summary>
    public static void Duplicate(McInstance instance, string newName)
    {
        newName = newName.Trim();
        if (ValidateName(newName, instance.Folder) is { } invalid) throw new LauncherException(invalid);
        var dest = Path.Combine(instance.Folder, "versions", newName);
        CopyDirectory(instance.Dir, dest);
        RenameContents(dest, instance.Name, newName, instance.VanillaVersion);
        // The setup comes from the copied folder, and clearing LastPlayed makes the copy look
        // never played.
        var setup = LauncherSettings.Shared.InstanceSetupOf(dest);
        setup.LastPlayed = null;
        LauncherSettings.Shared.SaveInstanceSetup(setup, dest);
    }

    /// <summary>
    /// Recursive copy: files already in dest are overwritten, while files found only in dest are
    /// kept.
    /// </summary>
    internal static void CopyDirectory(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(src))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.EnumerateDirectories(src))
            CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
    }

    /// <summary>Rename the json, jar, natives and AOT cache to match a folder name, and
    /// fix the id inside.</summary>
    private static void RenameContents(string dir, string old, string @new, string vanilla)
    {
        var jsonPath = Path.Combine(dir, old + ".json");
        var newJson = Path.Combine(dir, @new + ".json");
        // The parsed object is copied before "id" is replaced, so every other key is written back
        // unchanged; clientVersion keeps the game version, which a plain vanilla json takes from its id.
        var json = new Dictionary<string, Json>(Json.Parse(File.ReadAllBytes(jsonPath)).Object!) { ["id"] = Json.Of(@new), ["clientVersion"] = Json.Of(vanilla) };
        // The new json is written before the old one is deleted, so a failed write leaves the
        // original in place.
        File.WriteAllBytes(newJson, Json.From(json).Data(true));
        File.Delete(jsonPath);
        var jar = Path.Combine(dir, old + ".jar");
        if (File.Exists(jar)) File.Move(jar, Path.Combine(dir, @new + ".jar"));
        // The old natives folder is deleted rather than renamed, and any error, such as the folder
        // not existing, is ignored.
        try { Directory.Delete(Path.Combine(dir, old + "-natives"), recursive: true); } catch { }
        var cache = Path.Combine(dir, ".kiln");
        // Only .jsa and .aot files in the .kiln folder are removed; other files there stay.
        if (Directory.Exists(cache))
            foreach (var f in Directory.EnumerateFiles(cache))
                if (Path.GetExtension(f) is ".jsa" or ".aot")
                    try { File.Delete(f); } catch { }
    }

    /// <summary>A save in the game folder.</summary>
    public sealed record World(string Url, DateTime LastPlayed, string? Icon)
    {
        public string Name => Path.GetFileName(Url);
    }

    /// <summary>Saves sorted newest first.</summary>
    public static IReadOnlyList<World> Worlds(McInstance instance)
    {
        var saves = Path.Combine(instance.GameDir, "saves");
        var result = new List<World>();
        string[] dirs;
        try { dirs = Directory.GetDirectories(saves); }
        catch { return result; }
        foreach (var dir in dirs)
        {
            var level = Path.Combine(dir, "level.dat");
            // Folders without level.dat are not listed as worlds.
            if (!File.Exists(level)) continue;
            // An unreadable timestamp becomes DateTime.MinValue, so that world sorts last.
            DateTime last; try { last = File.GetLastWriteTimeUtc(level); } catch { last = DateTime.MinValue; }
            var icon = Path.Combine(dir, "icon.png");
            result.Add(new World(dir, last, File.Exists(icon) ? icon : null));
        }
        return result.OrderByDescending(w => w.LastPlayed).ToList();
    }

    public static void ExportWorld(World world, string output)
    {
        // ZipArchiveMode.Create cannot open a file that already exists, so any earlier output is
        // removed first.
        try { File.Delete(output); } catch { }
        var parent = Path.GetDirectoryName(world.Url)!;
        using var zip = ZipFile.Open(output, ZipArchiveMode.Create);
        // Entry paths are taken relative to the save's parent folder, so each one starts with the
        // save name, for example "MyWorld/region/r.0.0.mca". Empty folders produce no entry.
        foreach (var file in Directory.EnumerateFiles(world.Url, "*", SearchOption.AllDirectories))
            zip.CreateEntryFromFile(file, Path.GetRelativePath(parent, file).Replace('\\', '/'));
    }

    /// <summary>Import a world archive into an instance. Returns the save folder name.</summary>
    public static string ImportWorld(string archive, McInstance instance)
    {
        // A GUID-named folder keeps concurrent imports from sharing extraction space.
        var temp = Path.Combine(Paths.Cache, "world-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            Zip.ExtractAll(archive, temp);
            string? root = null;
            // level.dat may sit at the archive root or in a nested folder; macOS resource-fork
            // copies under __MACOSX are skipped.
            if (File.Exists(Path.Combine(temp, "level.dat"))) root = temp;
            else foreach (var level in Directory.EnumerateFiles(temp, "level.dat", SearchOption.AllDirectories))
                     if (!level.Contains("__MACOSX")) { root = Path.GetDirectoryName(level); break; }
            if (root is null) throw new LauncherException(T.Invoke(
                "压缩包中没有找到存档（level.dat）", "No world (level.dat) was found in the archive"));
            var saves = Path.Combine(instance.GameDir, "saves");
            Directory.CreateDirectory(saves);
            // For a root-level save, the archive's own name is used, so "Island.zip" becomes
            // "Island".
            var name = root == temp ? Path.GetFileNameWithoutExtension(archive) : Path.GetFileName(root);
            var final = name; int n = 2;
            // If "Island" is taken, the loop tries "Island (2)", then "Island (3)", and so on.
            while (Directory.Exists(Path.Combine(saves, name))) { name = $"{final} ({n})"; n++; }
            CopyDirectory(root, Path.Combine(saves, name));
            return name;
        }
        finally { try { Directory.Delete(temp, recursive: true); } catch { } }
    }
}
