using Kiln.Core;

namespace Kiln.App;

/// <summary>
/// Checks the desktop shortcuts and kiln:// launch links an instance hands out, through the shell's
/// own link objects. Every .lnk is written under fixtureRoot, never on the user's desktop.
/// </summary>
internal static class ShortcutUiChecks
{
    internal static Task Run(McInstance instance, string fixtureRoot, Action<string, bool> check)
    {
        var exe = Environment.ProcessPath!;
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        Directory.CreateDirectory(fixtureRoot);
        // Written the way SystemIntegration.CreateShortcut writes it, only into the fixture
        // folder, since a desktop shortcut would land among the user's own.
        var shortcut = Path.Combine(fixtureRoot, instance.Name + ".lnk");
        ShellShortcuts.Write(shortcut, exe, "\"" + LaunchLink.Create(instance.Name) + "\"", icon,
            Localization.T("启动 " + instance.Name, "Play " + instance.Name), "Ixletra.Kiln");
        var written = ShellShortcuts.Read(shortcut);
        check("Instance shortcut targets Kiln under its app identity without a toast activator",
            string.Equals(written.Target, exe, StringComparison.OrdinalIgnoreCase) &&
            written.AppId == "Ixletra.Kiln" && written.Activator is null);

        // The toast shortcut is rewritten over an older one, so the new identity must replace
        // the old one in place.
        ShellShortcuts.Write(shortcut, exe, "", icon, "Kiln", "Ixletra.Kiln.UI.Shortcut", DesktopNotifications.Activator);
        var rewritten = ShellShortcuts.Read(shortcut);
        check("Rewritten shortcut carries the new identity and the toast activator",
            rewritten.AppId == "Ixletra.Kiln.UI.Shortcut" && rewritten.Activator == DesktopNotifications.Activator);

        // A world and a server with spaces, a plus sign and CJK text must survive escaping.
        var link = LaunchLink.Parse(LaunchLink.Create(instance.Name, "World + 世界", "localhost:25565"));
        check("Launch link brings the instance, world and server back to the same instance",
            link is { Action: LauncherAction.Launch, World: "World + 世界", Server: "localhost:25565" } &&
            ReferenceEquals(link.Resolve([instance], null), instance) &&
            link.Options() is { World: "World + 世界", ServerIp: "localhost:25565" });

        // A link to a removed instance must fail rather than launch whatever is selected.
        var refused = false;
        try { LaunchLink.Parse(LaunchLink.Create(instance.Name + " (removed)"))!.Resolve([instance], instance.Name); }
        catch (LauncherException) { refused = true; }
        check("Launch link to a missing instance is refused instead of launching the selection", refused);
        return Task.CompletedTask;
    }
}
