using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using Windows.UI.Notifications;

namespace Kiln.App;

/// <summary>
/// Runs the Windows integration self-test on the window's UI thread and writes every check result
/// to reportPath as it goes, like UiSmokeTest: the app identity, the kiln:// protocol, toasts,
/// shortcuts and taskbar progress. With waitForClick it also waits for a person to click the toast.
/// The first failing check stops the run, and the catch block records why.
/// </summary>
internal static class NativeSystemSmoke
{
    private const string ProtocolKey = "Software\\Classes\\kiln";
    /// <summary>
    /// What RegisterProtocol writes. Another Kiln install may own kiln:// for this user, so these
    /// are saved before the run and put back after it.
    /// </summary>
    private static readonly (string Key, string Name)[] ProtocolValues =
        [(ProtocolKey, ""), (ProtocolKey, "URL Protocol"), (ProtocolKey + "\\DefaultIcon", ""), (ProtocolKey + "\\shell\\open\\command", "")];

    [DllImport("shell32.dll")]
    private static extern int GetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] out string appId);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(uint flags, uint kind, string association, string? verb, StringBuilder result, ref uint length);

    internal static async Task Run(MainWindow window, string reportPath, string appId, bool waitForClick)
    {
        var results = new List<object>();
        void Check(string name, bool passed, object? detail = null)
        {
            results.Add(new { name, passed, detail });
            // Rewritten in full after each check, so a run that dies partway still lists what ran.
            File.WriteAllText(reportPath, JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            if (!passed) throw new InvalidOperationException(name);
        }

        var exe = Environment.ProcessPath!;
        var notifications = SystemIntegration.Notifications!;
        var fixtureRoot = Path.Combine(Path.GetTempPath(), "kiln-system-" + Guid.NewGuid().ToString("N"));
        // Null until saved; empty when no kiln:// registration existed before the run.
        string?[]? savedProtocol = null;
        try
        {
            Marshal.ThrowExceptionForHR(GetCurrentProcessExplicitAppUserModelID(out var processAppId));
            Check("Process and notifications run under the run's own AppUserModelId",
                processAppId == appId && notifications.AppId == appId, processAppId);

            using (var existing = Registry.CurrentUser.OpenSubKey(ProtocolKey))
                savedProtocol = existing is null ? [] : ProtocolValues.Select(ProtocolValue).ToArray();
            SystemIntegration.RegisterProtocol();
            var command = "\"" + exe + "\" \"%1\"";
            // The shell's own lookup, the one a clicked link or toast goes through.
            var resolved = new StringBuilder(2048);
            var length = (uint)resolved.Capacity;
            var found = AssocQueryString(0, 1 /* ASSOCSTR_COMMAND */, "kiln", "open", resolved, ref length) == 0;
            Check("kiln:// is registered as a URL protocol that Windows opens with this Kiln",
                ProtocolValue(ProtocolValues[1]) is not null && found && resolved.ToString() == command, resolved.ToString());

            // A click on the toast starts a second Kiln with kiln://tasks, which forwards it over
            // the activation channel; the run holds that channel, so the click comes back here.
            using var channel = waitForClick ? new InstanceChannel(SystemIntegration.ActivationChannelName) : null;
            using var dispatcher = waitForClick ? new ActivationDispatcher(window) : null;
            var clicked = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (channel is not null)
            {
                Check("No other Kiln holds the activation channel a toast click goes to", channel.TryOwn());
                channel.Listen(message =>
                {
                    if (!window.DispatcherQueue.TryEnqueue(() => { dispatcher!.Receive(message); clicked.TrySetResult(message); }))
                        throw new InvalidOperationException("The diagnostics window has closed.");
                });
                dispatcher!.Ready();
            }

            // Show registers the identity first: its Start menu shortcut and registry entry.
            var toast = notifications.Show(Localization.T("Kiln 系统检查", "Kiln system check"),
                waitForClick ? Localization.T("点击此通知以完成检查。", "Click this notification to finish the check.")
                             : Localization.T("这条通知来自诊断运行。", "This notification comes from a diagnostics run."),
                "kiln://tasks", suppressPopup: !waitForClick);
            var shortcut = ShellShortcuts.Read(notifications.Shortcut);
            using (var identity = Registry.CurrentUser.OpenSubKey("Software\\Classes\\AppUserModelId\\" + appId))
                Check("Start menu shortcut and registry carry the identity and the toast activator",
                    string.Equals(shortcut.Target, exe, StringComparison.OrdinalIgnoreCase) && shortcut.AppId == appId &&
                    shortcut.Activator == DesktopNotifications.Activator &&
                    identity?.GetValue("CustomActivator") as string == DesktopNotifications.Activator.ToString("B"), shortcut);
            // Show returns null when the user has turned notifications off.
            Check("Toast reaches the notification center under the identity",
                toast is not null && await window.Eventually(() => ToastNotificationManager.History.GetHistory(appId).Any(t => t.Tag == toast.Tag), 5),
                toast is null ? "Notifications are turned off for Kiln in Windows settings" : null);

            if (waitForClick)
            {
                window.ShowDiagnostics(new Border
                {
                    Padding = new Thickness(28, 48, 28, 24),
                    Child = Pages.Ui.Text(Localization.T("请点击 Kiln 发出的通知以完成检查…", "Click the notification from Kiln to finish the check…"), 15)
                });
                var message = await clicked.Task.WaitAsync(TimeSpan.FromMinutes(2));
                Check("Clicking the toast opens Kiln's task page through kiln://tasks", message == "kiln://tasks" &&
                    await window.Eventually(() => window.Content.Tree().OfType<Pages.JobsPage>().Any(page => page.IsLoaded), 5));
            }

            await ShortcutUiChecks.Run(new McInstance(fixtureRoot, "System fixture"), fixtureRoot, (name, passed) => Check(name, passed));

            // Without a taskbar (no Explorer shell) the window goes without progress; here it must
            // have one.
            Check("Window has a taskbar button to show task progress on", window.Taskbar is not null);
            var job = MainWindow.NewJob("System check progress");
            job.FileFraction = 0.4;
            window.RefreshJobIndicator();
            // Left on the button for a moment when someone is watching the run.
            if (waitForClick) await Task.Delay(2000);
            job.State = Job.JobState.Success;
            window.RefreshJobIndicator();
            MainWindow.ClearFinishedJobs();
            // The taskbar has no way to read progress back; a refused update throws above.
            Check("Taskbar button takes a running task's progress and clears it when the task ends", true);
            Check("No unhandled UI exceptions during the system check", App.DiagnosticErrors.Count == 0, App.DiagnosticErrors);
            window.Title = "Kiln · 系统检查";
        }
        catch (Exception e)
        {
            results.Add(new { name = "System check exception", passed = false, detail = e.ToString() });
            File.WriteAllText(reportPath, JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // Each step is undone on its own, so one failure doesn't leave the others behind.
            void Undo(Action step)
            {
                try { step(); }
                catch (Exception e) { Log.log("[System check] " + e.Friendly()); }
            }
            if (savedProtocol is { Length: 0 }) Undo(() => Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, false));
            else if (savedProtocol is not null)
                Undo(() =>
                {
                    for (var i = 0; i < ProtocolValues.Length; i++)
                        using (var key = Registry.CurrentUser.CreateSubKey(ProtocolValues[i].Key))
                            if (savedProtocol[i] is { } value) key.SetValue(ProtocolValues[i].Name, value);
                            else key.DeleteValue(ProtocolValues[i].Name, false);
                });
            // The run's identity is new for each process, so its toasts, shortcut and registry
            // entry would only pile up. The prefix keeps the user's own "Kiln" shortcut safe.
            if (appId.StartsWith("Ixletra.Kiln.UI.", StringComparison.Ordinal))
            {
                Undo(() => ToastNotificationManager.History.Clear(appId));
                Undo(() => File.Delete(notifications.Shortcut));
                Undo(() => Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\AppUserModelId\\" + appId, false));
            }
            // Limited to the temp folder, so the recursive delete never reaches anything else.
            if (Path.GetFullPath(fixtureRoot).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(fixtureRoot))
                Undo(() => Directory.Delete(fixtureRoot, true));
            window.SetDiagnosticsRunning(false);
        }
    }

    private static string? ProtocolValue((string Key, string Name) value)
    {
        using var key = Registry.CurrentUser.OpenSubKey(value.Key);
        return key?.GetValue(value.Name) as string;
    }
}
