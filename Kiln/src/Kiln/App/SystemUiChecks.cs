using Kiln.App.Pages;
using Kiln.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App;

/// <summary>
/// Checks Kiln's Windows integration from the window's side: one Kiln per user through the
/// activation channel, raising the window, the notification setting and the Start menu shortcut
/// that toasts need. Channels and the toast identity are isolated test ones.
/// </summary>
internal static class SystemUiChecks
{
    internal static async Task Run(MainWindow window, string fixtureRoot, Action<string, bool> check)
    {
        // Unique channel names keep these checks away from a real running launcher.
        var channel = "Kiln.Activation.Test." + Guid.NewGuid().ToString("N");
        using (var owner = await SystemIntegration.ConnectActivation(channel, ""))
        {
            check("First Kiln owns the activation channel", owner is not null);
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            owner!.Listen(message => received.TrySetResult(message));
            // A later Kiln is another thread here: the UI thread already holds the channel's
            // mutex, and a mutex lets its owning thread in again.
            var second = await Task.Run(() => SystemIntegration.ConnectActivation(channel, "kiln://tasks"));
            check("A later Kiln hands its link to the first one and gets no channel",
                second is null && await received.Task.WaitAsync(TimeSpan.FromSeconds(3)) == "kiln://tasks");
        }

        // An owner that never answers is what App reports as "could not be delivered"; sending
        // gives up after its five-second deadline.
        var silentChannel = "Kiln.Activation.Test." + Guid.NewGuid().ToString("N");
        using (var silent = await SystemIntegration.ConnectActivation(silentChannel, ""))
        {
            var unreachable = false;
            try { await Task.Run(() => SystemIntegration.ConnectActivation(silentChannel, "")); }
            catch (OperationCanceledException) { unreachable = true; }
            check("A Kiln that holds the channel but doesn't answer is reported, not bypassed", silent is not null && unreachable);
        }

        // The launcher hides or minimizes itself while a game runs; a forwarded link must bring it
        // back.
        var presenter = (OverlappedPresenter)window.AppWindow.Presenter;
        presenter.Minimize();
        window.AppWindow.Hide();
        await Task.Delay(200);
        SystemIntegration.BringToFront(window);
        await Task.Delay(300);
        check("A hidden, minimized window is shown and restored when brought to front",
            window.AppWindow.IsVisible && presenter.State == OverlappedPresenterState.Restored);

        var settings = LauncherSettings.Ephemeral();
        var before = settings.SystemNotifications;
        window.ShowDiagnostics(new Border { Padding = new Thickness(28, 48, 28, 24), Child = new SetupPage(settings, null).Section(4) });
        await Task.Delay(100);
        window.Content.UpdateLayout();
        var toggle = window.Content.Tree().OfType<Grid>()
            .Where(row => row.Name == "SettingRow" && row.Tree().OfType<TextBlock>().Any(t => t.Text == Localization.T("系统通知", "System notifications")))
            .Single().Tree().OfType<ToggleSwitch>().Single();
        ((IToggleProvider)new ToggleSwitchAutomationPeer(toggle).GetPattern(PatternInterface.Toggle)).Toggle();
        check("System notifications switch stores the choice in the settings",
            toggle.IsOn != before && settings.SystemNotifications == toggle.IsOn);

        // A toast identity of its own, with its shortcut in the fixture folder, so neither the
        // user's Start menu nor the run's own identity is touched.
        var appId = "Ixletra.Kiln.UI.Toast." + Guid.NewGuid().ToString("N")[..8];
        var shortcut = Path.Combine(fixtureRoot, "Start menu", "Kiln toast fixture.lnk");
        var identityKey = "Software\\Classes\\AppUserModelId\\" + appId;
        try
        {
            bool Registered()
            {
                var link = ShellShortcuts.Read(shortcut);
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(identityKey);
                return string.Equals(link.Target, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) &&
                       link.AppId == appId && link.Activator == DesktopNotifications.Activator &&
                       key?.GetValue("CustomActivator") as string == DesktopNotifications.Activator.ToString("B");
            }
            new DesktopNotifications(appId, shortcut).Register();
            var registered = Registered();
            // A damaged shortcut is what a crash mid-write or another tool leaves behind.
            File.WriteAllText(shortcut, "not a shortcut");
            new DesktopNotifications(appId, shortcut).Register();
            check("Toast registration writes the Start menu shortcut and repairs a damaged one",
                registered && Registered());
        }
        finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(identityKey, false); }
    }
}
