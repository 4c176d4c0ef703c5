namespace Kiln.Core;

/// <summary>
/// Well-known locations for the launcher's own support folder.
/// </summary>
public static class Paths
{
    private static string ResolveDiagnosticRoot()
    {
        // Only the self-test executable can use an isolated root; every other program always gets
        // the normal folders.
        if (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name != "Kiln.SelfTest")
            return null;
        var args = Environment.GetCommandLineArgs();
        var flagIndex = Array.IndexOf(args, "--game-smoke-worker");
        if (flagIndex < 0) return null;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            Environment.GetEnvironmentVariable("KILN_DIAGNOSTIC_ROOT")
                ?? throw new InvalidOperationException("Missing isolated game data root")));
        var leaf = Path.GetFileName(root);
        // The root must equal the path passed after the flag, be named with the fixed prefix plus
        // a 32-digit GUID, contain the marker file and not be a reparse point; otherwise startup
        // fails.
        if (flagIndex + 1 >= args.Length || !Path.GetFullPath(args[flagIndex + 1]).Equals(root, StringComparison.OrdinalIgnoreCase) ||
            !leaf.StartsWith("kiln-game-smoke-", StringComparison.Ordinal) ||
            !Guid.TryParseExact(leaf["kiln-game-smoke-".Length..], "N", out _) ||
            !File.Exists(Path.Combine(root, ".kiln-game-smoke")) ||
            (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Expected an owned, marked game verification directory");
        return root;
    }
    /// <summary>The isolated data directory for a launch-critical self-test, or null in normal use.</summary>
    private static readonly string DiagnosticRoot = ResolveDiagnosticRoot();

    /// <summary>Downloaded files (mods, versions, Java runtime).</summary>
    public static readonly string Support = Ensure(DiagnosticRoot == null ? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Kiln") :
        Path.Combine(DiagnosticRoot, "Data"));

    /// <summary>Logs from the launcher and from Minecraft.</summary>
    public static readonly string Logs = Ensure(DiagnosticRoot == null ? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kiln", "Logs") :
        Path.Combine(DiagnosticRoot, "Logs"));

    /// <summary>Cached file metadata and verified SHA1 records.</summary>
    public static readonly string Cache = Ensure(DiagnosticRoot == null ? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kiln", "Cache") :
        Path.Combine(DiagnosticRoot, "Cache"));

    /// <summary>The user's Downloads folder, taken from the registry's known-folder key (the same place Explorer uses) so a
    /// Downloads folder moved elsewhere is found; falls back to the conventional location under the profile.</summary>
    public static string Downloads
    {
        get
        {
            // In a self-test the real Downloads folder is never touched.
            if (DiagnosticRoot != null)
                return Ensure(Path.Combine(DiagnosticRoot, "Downloads"));
            try
            {
                // Shell folder redirection normally stores an expandable string path.
                if (Microsoft.Win32.Registry.GetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders",
                        "{374DE290-123F-4565-9164-39C4925E467B}", null) is string raw && !string.IsNullOrWhiteSpace(raw))
                    return Path.GetFullPath(Environment.ExpandEnvironmentVariables(raw));
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }

    private static string Ensure(string path)
    {
        // Creation errors are ignored; callers find out when they use the folder.
        try { Directory.CreateDirectory(path); } catch { }
        return path;
    }

    /// <summary>The Java runtime the launcher downloads and caches in its own data folder (never inside
    /// <c>.minecraft</c>).</summary>
    public static string Runtime => Path.Combine(Support, "runtime");

    /// <summary>The default game data folder (<c>.minecraft</c>); not created here.</summary>
    public static readonly string DefaultMinecraft = DiagnosticRoot == null ? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft") :
        Path.Combine(DiagnosticRoot, "game");
}
