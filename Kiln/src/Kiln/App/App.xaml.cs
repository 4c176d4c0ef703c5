/*
 * Startup branches on the command line: a test client forwards one message to a named channel and
 * exits, a smoke-test mode runs diagnostics in a window, and otherwise normal startup runs. Normal
 * startup tries to claim the activation channel with any link found in the arguments; a null
 * channel ends the process, a connection failure shows a message and exits. When the channel is
 * claimed, the main window is created and channel messages are marshalled to the UI thread into an
 * ActivationDispatcher, which is marked ready only after the PCL2 prompt completes.
 */
using System.Collections.Concurrent;
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App;
public partial class App : Application
{
    public static Window? MainAppWindow { get; private set; }
    private InstanceChannel? _activationChannel;
    private ActivationDispatcher? _activationDispatcher;
    private bool _diagnosticsMode;
    /// <summary>
    /// Concurrent so failures can be recorded and read from different threads; filled only in
    /// diagnostics mode.
    /// </summary>
    private static readonly ConcurrentQueue<string> DiagnosticFailures = new();
    internal static IReadOnlyCollection<string> DiagnosticErrors => DiagnosticFailures.ToArray();

    public App()
    {
        InitializeComponent();
        // Unhandled UI exceptions are logged and marked handled so the app keeps running; in
        // diagnostics mode they are also recorded for the smoke tests.
        UnhandledException += (_, e) =>
        {
            if (_diagnosticsMode) DiagnosticFailures.Enqueue(e.Exception.Friendly());
            Log.log("[UI] 未处理异常：" + e.Exception.Friendly()); e.Handled = true;
        };
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var arguments = Environment.GetCommandLineArgs();
        // Exactly four arguments: program path, flag, channel name, message. The exit code becomes
        // 1 if this process received a channel of its own instead of null, or if anything throws.
        if (arguments.Length == 4 && arguments[1] == "--activation-test-client")
        {
            try
            {
                if (!arguments[2].StartsWith("Kiln.Activation.Test.", StringComparison.Ordinal))
                    throw new ArgumentException("Expected an isolated diagnostic channel.");
                using var client = await SystemIntegration.ConnectActivation(arguments[2], arguments[3]);
                if (client is not null) Environment.ExitCode = 1;
            }
            catch { Environment.ExitCode = 1; }
            Exit();
            return;
        }
        if (arguments.Length >= 3 && arguments[1] is "--ui-smoke-test" or "--system-smoke-test")
        {
            _diagnosticsMode = true;
            // The process id and a GUID fragment give each diagnostic run its own app identity.
            var diagnosticId = "Ixletra.Kiln.UI." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N")[..8];
            SystemIntegration.InitializeAppIdentity(diagnosticId);
            var diagnosticWindow = new MainWindow(diagnostics: true);
            MainAppWindow = diagnosticWindow;
            diagnosticWindow.Activate();
            diagnosticWindow.DispatcherQueue.TryEnqueue(async () =>
            {
                if (arguments[1] == "--ui-smoke-test") await UiSmokeTest.Run(diagnosticWindow, arguments[2]);
                else await NativeSystemSmoke.Run(diagnosticWindow, arguments[2], diagnosticId, arguments.Contains("--wait-for-click"));
                if (arguments.Contains("--exit-after-test")) diagnosticWindow.Close();
            });
            return;
        }
        SystemIntegration.InitializeAppIdentity();
        // The first argument that parses as a LaunchLink is forwarded; with none, the empty string
        // is sent, which Receive ignores after bringing the window forward.
        var message = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(a => LaunchLink.Parse(a) is not null) ?? "";
        InstanceChannel channel;
        try { channel = await SystemIntegration.ConnectActivation(SystemIntegration.ActivationChannelName, message); }
        catch (Exception ex)
        {
            Log.log("[Activation] " + ex.Friendly());
            var errorWindow = new MainWindow(diagnostics: true);
            MainAppWindow = errorWindow;
            errorWindow.SetDiagnosticsRunning(false);
            errorWindow.Activate();
            errorWindow.DispatcherQueue.TryEnqueue(async () =>
            {
                await ShowInfo(errorWindow, Localization.T(
                    "Kiln 已在运行，但未能将请求交给已有窗口。请切换到 Kiln 后重试。",
                    "Kiln is already running, but the request could not be delivered. Switch to Kiln and retry."));
                Exit();
            });
            return;
        }
        if (channel is null) { Exit(); return; }
        _activationChannel = channel;
        var window = new MainWindow(diagnostics: false);
        MainAppWindow = window;
        _activationDispatcher = new ActivationDispatcher(window);
        channel.Listen(received =>
        {
            // Listen callbacks may arrive off the UI thread; if the window's queue refuses the
            // work, the throw reports the closed window to the channel.
            if (!window.DispatcherQueue.TryEnqueue(() => _activationDispatcher?.Receive(received)))
                throw new InvalidOperationException("The launcher window has closed.");
        });
        window.Closed += (_, _) => { _activationDispatcher.Dispose(); channel.Dispose(); };
        window.Activate();
        // The startup request is queued but not run until Ready is called below.
        _activationDispatcher.Receive(message);
        SystemIntegration.RegisterProtocol();
        // The PCL2 prompt is awaited before Ready, so queued activations wait for it, and the
        // update check runs only afterwards.
        window.DispatcherQueue.TryEnqueue(async () =>
        {
            await Pcl2TakeOverDialog(window);
            _activationDispatcher.Ready();
            await SystemIntegration.AutoUpdateCheck(window);
        });
        _ = Task.Run(async () => await ModNames.Shared.Refresh());
    }

    /// <summary>
    /// Automatic calls return early once the prompt has been accepted; user-initiated calls always
    /// search and report when nothing is found. Choosing "Not now" leaves the flag unset, so the
    /// prompt returns on the next start. Any failure is only logged.
    /// </summary>
    public static async Task Pcl2TakeOverDialog(MainWindow window, bool userInitiated = false)
    {
        try
        {
            if (!userInitiated && LauncherSettings.Shared.Pcl2PromptConfirmed) return;
            var pcl = await Task.Run(() => Pcl2.Detect(20));
            if (pcl is null)
            {
                if (userInitiated) await ShowInfo(window, Localization.T(
                    "未自动检测到 PCL2，请在导入中手动选择文件夹。",
                    "PCL2 wasn't found automatically. Choose its folder in Import."));
                return;
            }
            var dlg = new KilnDialog
            {
                XamlRoot = window.Content.XamlRoot,
                Title = "PCL2",
                Content = Pcl2.DialogText(pcl),
                PrimaryButtonText = Localization.T("继承配置", "Inherit settings"),
                CloseButtonText = Localization.T("暂不", "Not now"),
                DefaultButton = ContentDialogButton.Primary
            };
            if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            {
                var done = Pcl2.TakeOver(pcl);
                LauncherSettings.Shared.Pcl2PromptConfirmed = true;
                Log.log("[PCL2] 接管完成：" + string.Join("；", done.Applied));
                window.ReloadCurrentPage();
                await ShowInfo(window, Localization.T(
                    $"已继承 PCL2 的配置：{done.VersionCount} 个版本位于 {done.GameFolder}。账号需要在 Kiln 中重新登录。",
                    $"Inherited PCL2 settings: {done.VersionCount} versions at {done.GameFolder}. Sign in again inside Kiln."));
            }
        }
        catch (Exception ex) { Log.log("[PCL2] 接管询问失败：" + ex.Friendly()); }
    }

    /// <summary>
    /// Shows a single-button dialog titled "Kiln" unless another title is given, and completes when
    /// it closes.
    /// </summary>
    public static async Task ShowInfo(Window window, string message, string? title = null)
    {
        var dlg = new KilnDialog
        {
            XamlRoot = window.Content.XamlRoot,
            Title = title ?? "Kiln",
            Content = message,
            CloseButtonText = Localization.T("好", "OK")
        };
        await dlg.ShowAsync();
    }
}
