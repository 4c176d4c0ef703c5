using System.Runtime.InteropServices;
using Kiln.Core;
using Microsoft.UI.Windowing;
using Windows.ApplicationModel.DataTransfer;

namespace Kiln.App;

/// <summary>
/// Kiln's place in Windows: its app identity, the channel that keeps one window per user, the
/// kiln:// protocol, toast notifications, desktop shortcuts and launch links.
/// </summary>
internal static class SystemIntegration
{
    internal const string ActivationChannelName = "Kiln.Activation";
    private const string DefaultAppId = "Ixletra.Kiln";
    private static string _appId = DefaultAppId;

    /// <summary>Created with the app identity, so toasts carry the id the process runs under.</summary>
    internal static DesktopNotifications? Notifications { get; private set; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    internal static void InitializeAppIdentity(string? appId = null)
    {
        _appId = appId ?? DefaultAppId;
        Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(_appId));
        // The Start menu shortcut carries the id toasts are matched by. A diagnostic identity gets
        // a shortcut of its own, so a test run never rewrites the user's.
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        Notifications = new DesktopNotifications(_appId, Path.Combine(programs, (_appId == DefaultAppId ? "Kiln" : _appId) + ".lnk"));
    }

    /// <summary>
    /// Returns the owned channel when no other Kiln holds it, or null once the message reached the
    /// Kiln that does; throws when that one can't be reached.
    /// </summary>
    internal static async Task<InstanceChannel?> ConnectActivation(string channel, string message)
    {
        var owner = new InstanceChannel(channel);
        // TryOwn runs before the first await, so the calling UI thread owns the channel: Listen
        // and Dispose only work there.
        if (owner.TryOwn()) return owner;
        owner.Dispose();
        // The running Kiln sends its process id first; letting it take the foreground lets it
        // raise its window for this request.
        await InstanceChannel.Send(channel, message, beforeSend: id => AllowSetForegroundWindow(id));
        return null;
    }

    internal static void BringToFront(MainWindow window)
    {
        // A window hidden or minimized while the game runs is shown again first.
        window.AppWindow.Show();
        if (window.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter) presenter.Restore();
        window.Activate();
        SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
    }

    /// <summary>Opens kiln:// links (shortcuts, toasts, browsers) with this Kiln, for this user only.</summary>
    internal static void RegisterProtocol()
    {
        try
        {
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Launcher executable is unavailable.");
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\kiln");
            key.SetValue("", "URL:Kiln");
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
            using (var command = key.CreateSubKey("shell\\open\\command")) command.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        // Without the protocol only links from outside stop working; the launcher itself runs on.
        catch (Exception e) { Log.log("[Protocol] " + e.Friendly()); }
    }

    internal static Task AutoUpdateCheck(MainWindow window) => AppUpdates.Check(window, false);

    /// <summary>
    /// A toast that opens kiln://<paramref name="action"/>, sent only when the user allows system
    /// notifications and Kiln is in the background; in front, the hint in the window is enough.
    /// </summary>
    internal static void Notify(string title, string body, string action)
    {
        if (!LauncherSettings.Shared.SystemNotifications || Notifications is null) return;
        if (MainWindow.Current is { } window && GetForegroundWindow() == WinRT.Interop.WindowNative.GetWindowHandle(window)) return;
        try { Notifications.Show(title, body, "kiln://" + action); }
        catch (Exception e) { Log.log("[Notify] " + e.Friendly()); }
    }

    internal static void CreateShortcut(McInstance instance)
    {
        try
        {
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Launcher executable is unavailable.");
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            ShellShortcuts.Write(Path.Combine(desktop, instance.Name + ".lnk"), exe, "\"" + LaunchLink.Create(instance.Name) + "\"",
                Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"), Localization.T("启动 " + instance.Name, "Play " + instance.Name), _appId);
            Hint.Show(Localization.T("已在桌面创建快捷方式", "Desktop shortcut created"), HintKind.Success);
        }
        catch (Exception e) { Hint.Show(e.Friendly(), HintKind.Error); }
    }

    internal static void CopyLaunchLink(McInstance instance)
    {
        var package = new DataPackage();
        package.SetText(LaunchLink.Create(instance.Name));
        Clipboard.SetContent(package);
        Hint.Show(Localization.T("已复制启动链接", "Launch link copied"), HintKind.Success);
    }
}
