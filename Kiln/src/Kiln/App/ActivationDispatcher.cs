/*
 * Activation messages are parsed into LaunchLink requests, queued, and drained onto the window
 * only once it has been marked ready and no KilnDialog is open. While either condition blocks, a
 * 100 ms timer keeps retrying the drain. Launches go through a replaceable delegate, and a second
 * launch is refused while one is awaited or while MainWindow.LaunchJob reports a running job. The
 * static checks drive one dispatcher directly, then through a named InstanceChannel fed by a child
 * process, then through a shell shortcut, polling the visual tree to confirm which page loaded.
 */
using Kiln.App.Pages;
using Kiln.Core;
using Microsoft.UI.Xaml;
using Windows.Foundation;
using Windows.Graphics;
using Microsoft.UI.Xaml.Media;

namespace Kiln.App;

internal sealed class ActivationDispatcher : IDisposable
{
    private readonly MainWindow _window;
    private readonly Func<LaunchLink, Task> _launch;
    private readonly Queue<LaunchLink> _pending = new();
    /// <summary>
    /// The timer runs only while requests are waiting behind an unready window or an open dialog;
    /// each tick calls Pump again, and Pump stops it once it can drain or the queue is empty.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// _launching stays true for the whole await of the launch delegate, as a second guard beside
    /// the check on MainWindow.LaunchJob.
    /// </summary>
    private bool _ready, _launching, _disposed;

    internal ActivationDispatcher(MainWindow window, Func<LaunchLink, Task>? launch = null)
    {
        _window = window;
        // The default launch resolves the request against instances scanned from the configured
        // Minecraft folder, passing the current selection, and stores the resolved name as the new
        // selection before showing the home page and awaiting the launch.
        _launch = launch ?? (async request =>
        {
            var settings = LauncherSettings.Shared;
            var instance = request.Resolve(InstanceScanner.Scan(settings.MinecraftFolder), settings.SelectedInstance);
            settings.SelectedInstance = instance.Name;
            window.NavigateTo("home");
            await LaunchCoordinator.Launch(instance, request.Options());
        });
        _timer.Tick += (_, _) => Pump();
    }

    /// <summary>
    /// Requests received before this call stay queued; marking ready drains them at once unless a
    /// dialog is open.
    /// </summary>
    internal void Ready()
    {
        _ready = true;
        Pump();
    }

    /// <summary>
    /// The window is brought to front for every message, including empty, unparseable and Show
    /// ones, which need nothing more. A Launch arriving during a running launch is dropped rather
    /// than deferred. The queue holds at most 32 requests and ignores one equal to a request
    /// already waiting, so the same link sent twice before draining runs once.
    /// </summary>
    internal void Receive(string message)
    {
        if (_disposed) return;
        SystemIntegration.BringToFront(_window);
        if (message.Length == 0 || LaunchLink.Parse(message) is not { } request || request.Action == LauncherAction.Show) return;
        if (request.Action == LauncherAction.Launch && (_launching || MainWindow.LaunchJob is { State: Job.JobState.Running })) return;
        if (_pending.Count >= 32 || _pending.Contains(request)) return;
        _pending.Enqueue(request);
        Pump();
    }

    /// <summary>
    /// Checks run in order: nothing to do stops the timer, a blocked window starts it, otherwise
    /// the whole queue is drained in one pass.
    /// </summary>
    private void Pump()
    {
        if (_disposed || _pending.Count == 0) { _timer.Stop(); return; }
        if (!_ready || KilnDialog.IsOpen) { _timer.Start(); return; }
        _timer.Stop();
        while (_pending.TryDequeue(out var request))
        {
            switch (request.Action)
            {
                case LauncherAction.Launch:
                    // Launch sets _launching before its first await, so when two Launch requests
                    // drain in the same pass the second finds the flag set and is discarded. The
                    // task is not awaited; Launch reports its own errors.
                    if (!_launching && (MainWindow.LaunchJob is not { State: Job.JobState.Running })) _ = Launch(request);
                    break;
                case LauncherAction.Tasks:
                    _window.NavigateTo("jobs");
                    break;
                case LauncherAction.Log:
                    // Only the first crashed game in MainWindow.Games has its log shown; with none
                    // crashed the request does nothing.
                    if (MainWindow.Games.FirstOrDefault(g => g.State == GameProcess.GameState.Crashed) is { } game)
                        _window.ShowGameLog(game);
                    break;
            }
        }
    }

    /// <summary>
    /// Cancellation is swallowed silently, any other failure is shown as an error dialog unless the
    /// dispatcher was disposed meanwhile, and the flag is cleared in every case.
    /// </summary>
    private async Task Launch(LaunchLink request)
    {
        _launching = true;
        try { await _launch(request); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!_disposed) await Pages.Ui.ShowError(_window.Content.XamlRoot, ex); }
        finally { _launching = false; }
    }

    /// <summary>
    /// After this, Receive and Pump return at once and queued requests are dropped; a launch
    /// already in progress is not awaited or cancelled here.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _timer.Stop();
        _pending.Clear();
    }
}

internal static class ActivationUiChecks
{
    internal static async Task Run(MainWindow window, McInstance instance, string fixtureRoot, Action<string, bool> check)
    {
        // The gate keeps the fake launch pending so later activations arrive during a launch;
        // RunContinuationsAsynchronously stops SetResult from running the launch continuation
        // inline.
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var launches = new List<LaunchLink>();
        using var dispatcher = new ActivationDispatcher(window, async request =>
        {
            launches.Add(request);
            await gate.Task;
        });
        // The non-ASCII world name and the server address test that the full request survives
        // parsing, the channel and the shortcut command line.
        var link = LaunchLink.Create(instance.Name, "World + 世界", "localhost:25565");
        dispatcher.Receive(link);
        check("Startup activation waits until the window is ready", launches.Count == 0);
        dispatcher.Ready();
        // Ready drains synchronously and the fake launch records the request before awaiting the
        // gate, so exactly one entry is visible immediately.
        check("Ready window receives the complete launch request", launches.Single() == LaunchLink.Parse(link));
        dispatcher.Receive(link);
        dispatcher.Receive("kiln://play/Another");
        check("Another activation cannot start a second concurrent launch", launches.Count == 1);
        dispatcher.Receive("kiln://tasks");
        check("Task activation works while a launch is pending", await WaitForPage<JobsPage>(window));
        gate.SetResult();
        // The pause lets the released launch finish and clear _launching before the next phase.
        await Task.Delay(30);

        var fakeGame = new GameProcess(instance.Name) { Instance = instance, State = GameProcess.GameState.Crashed };
        fakeGame.Append("Synthetic crash log fixture\n");
        // Inserting at index 0 makes this the game FirstOrDefault picks; the finally restores the
        // shared list.
        MainWindow.Games.Insert(0, fakeGame);
        try
        {
            dispatcher.Receive("kiln://log");
            check("Crash activation opens the crashed game's log", await WaitForPage<GameLogPage>(window));
        }
        finally { MainWindow.Games.Remove(fakeGame); }

        var dialog = new KilnDialog
        {
            XamlRoot = window.Content.XamlRoot,
            Title = "Activation fixture",
            Content = "Synthetic modal",
            CloseButtonText = "Close test"
        };
        // ShowAsync is left unawaited so the dialog stays open; only a synchronous fault is
        // surfaced here.
        var shown = dialog.ShowAsync();
        if (shown.IsFaulted) await shown;
        dispatcher.Receive(link);
        await Task.Delay(150);
        check("Protocol launch waits behind an open custom dialog", launches.Count == 1 && KilnDialog.IsOpen);
        dialog.Hide();
        await shown;
        // The wait exceeds one 100 ms timer tick, and the gate is already complete, so the
        // deferred launch records itself and the count becomes 2.
        await Task.Delay(200);
        check("Closing the dialog releases exactly one deferred launch", launches.Count == 2);

        // The name carries the prefix App.OnLaunched requires for test clients, plus a GUID so it
        // cannot collide with a real channel.
        var name = "Kiln.Activation.Test." + Guid.NewGuid().ToString("N");
        using var owner = new InstanceChannel(name);
        if (!owner.TryOwn()) throw new InvalidOperationException("Test activation channel is already owned.");
        var receipt = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Channel callbacks are marshalled to the UI thread, where the dispatcher and the window
        // must be used.
        owner.Listen(message =>
        {
            if (!window.DispatcherQueue.TryEnqueue(() =>
            {
                dispatcher.Receive(message);
                receipt.TrySetResult(message);
            })) throw new InvalidOperationException("Test window is unavailable.");
        });
        // The child gets exactly the three arguments App.OnLaunched expects for a test client, and
        // exits with code 0 only when ConnectActivation returns null.
        var info = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add("--activation-test-client");
        info.ArgumentList.Add(name);
        info.ArgumentList.Add("kiln://tasks");
        using var child = System.Diagnostics.Process.Start(info)!;
        bool sawWindow = false;
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Polls for up to 15 seconds, recording whether the child ever exposed a main window
            // handle.
            while (!child.HasExited && elapsed.Elapsed < TimeSpan.FromSeconds(15))
            {
                child.Refresh();
                sawWindow |= child.MainWindowHandle != IntPtr.Zero;
                await Task.Delay(50);
            }
            if (!child.HasExited) throw new TimeoutException("Secondary activation process did not exit.");
            var forwarded = await receipt.Task.WaitAsync(TimeSpan.FromSeconds(3));
            check("Second Kiln process forwards and exits without opening a window",
                child.ExitCode == 0 && !sawWindow && forwarded == "kiln://tasks");
            check("Cross-process activation reaches the actual task page", await WaitForPage<JobsPage>(window));
        }
        finally { if (!child.HasExited) child.Kill(entireProcessTree: true); }

        receipt = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var shortcut = Path.Combine(fixtureRoot, "Forward activation.lnk");
        // The link is quoted on the shortcut command line so its spaces stay in one argument.
        ShellShortcuts.Write(
            shortcut,
            Environment.ProcessPath!,
            "--activation-test-client " + name + " \"" + link + "\"",
            Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"),
            "Isolated shortcut activation fixture",
            "Ixletra.Kiln");
        var shortcutProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(shortcut) { UseShellExecute = true });
        try
        {
            var shortcutReceipt = await receipt.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The shortcut forwards a Launch request, and with the gate complete it runs
            // immediately, making it the third recorded launch.
            check("Windows shell shortcut forwards the complete world/server request",
                shortcutReceipt == link && launches.Count == 3 && launches[^1] == LaunchLink.Parse(link));
            if (shortcutProcess is not null)
            {
                try { await shortcutProcess.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
                finally
                {
                    if (!shortcutProcess.HasExited) shortcutProcess.Kill(entireProcessTree: true);
                }
            }
        }
        finally { shortcutProcess?.Dispose(); }
    }

    /// <summary>
    /// Polls every 30 ms for up to 3 seconds for a loaded page of type T anywhere in the window's
    /// visual tree.
    /// </summary>
    private static async Task<bool> WaitForPage<T>(MainWindow window) where T : Microsoft.UI.Xaml.Controls.Page
    {
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        do
        {
            window.Content.UpdateLayout();
            if (Descendants(window.Content).OfType<T>().Any(page => page.IsLoaded)) return true;
            await Task.Delay(30);
        }
        while (elapsed.Elapsed < TimeSpan.FromSeconds(3));
        return false;
    }

    /// <summary>
    /// Yields every descendant depth-first, each parent before its children, by recursing per
    /// child.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }
}
