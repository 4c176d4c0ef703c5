/*
 * Hosts the launcher shell: a sidebar of navigation buttons that swaps pages into RootFrame, plus
 * the hint overlay, the account popup and title bar button colors. It also keeps a process-wide
 * job list under a lock. NewJob registers each job, and its state handler posts completion to the
 * UI thread, where CompleteJob labels the job, redraws the sidebar indicator and raises feedback.
 * A 250 ms timer polls running jobs for the aggregate sidebar and taskbar progress. The
 * constructor builds navigation before the timer can start, because the indicator needs the "jobs"
 * button and its progress controls. Diagnostics mode blocks input and skips writing user
 * preferences.
 */
using Kiln.App.Pages;
using Kiln.Core;
using static Kiln.Core.Modrinth;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace Kiln.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Static and shared by every window. NewJob may run off the UI thread, since it posts its
    /// refresh through the dispatcher, so every read and write goes through JobsGate.
    /// </summary>
    static readonly List<Job> Jobs = new();
    static readonly object JobsGate = new();

    /// <summary>运行中的游戏。</summary>
    public static List<GameProcess> Games { get; } = new();

    /// <summary>
    /// Set only while an instance detail page is shown, and cleared by NavigateTo. RefreshLanguage
    /// rebuilds this page instead of _currentPage while it is set.
    /// </summary>
    McInstance? _detailInstance;
    string _currentPage = "home";
    readonly Dictionary<string, Button> _navigation = new();
    readonly HintOverlay _hints = new();
    Popup? _accountPopup;
    /// <summary>
    /// Null means the caption color follows the app theme instead of a measured backdrop
    /// brightness.
    /// </summary>
    double? _captionBackdropLuminance;
    /// <summary>
    /// Keeps the previous choice so ApplyCaptionContrast can use different thresholds depending on
    /// the current color.
    /// </summary>
    bool _whiteCaption;
    bool _diagnosticsRunning;
    readonly TaskbarProgress? _taskbar;
    readonly DispatcherTimer _jobsTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// Assigned at the start of the constructor, so it refers to the most recently created window.
    /// </summary>
    public static MainWindow? Current { get; private set; }

    public static Job? LaunchJob { get; set; }
    /// <summary>已选账户发生变化，欢迎界面应重读当前账户。</summary>
    public event Action? AccountsUpdated;
    internal bool IsDiagnostics { get; }
    internal TaskbarProgress? Taskbar => _taskbar;
    internal void ShowHint(string text, HintKind kind)
    {
        // Hints may be requested from worker threads, and the overlay is only touched on the UI
        // thread.
        if (DispatcherQueue.HasThreadAccess)
        {
            _hints.Show(text, kind);
        }
        else
        {
            DispatcherQueue.TryEnqueue(() => _hints.Show(text, kind));
        }
    }

    internal void SetDiagnosticsRunning(bool running)
    {
        _diagnosticsRunning = running;
        // Blocking hit testing on the whole shell stops clicks. Keys are swallowed separately by
        // the PreviewKeyDown handler set in the constructor.
        Shell.IsHitTestVisible = !running;
        // The drag region is emptied in both cases. Turning diagnostics off leaves it with no
        // children.
        DragRegion.Children.Clear();
        if (running)
        {
            DragRegion.Children.Add(new TextBlock
            {
                Text = Localization.T("正在运行界面诊断，请稍候…", "Running UI diagnostics, please wait…"),
                FontSize = 11,
                Foreground = Ui.Brush("KilnTextSecondary"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            });
        }
    }

    /// <summary>
    /// Two prebuilt contents for the "jobs" button, created once in BuildNavigation and swapped in
    /// by RefreshJobIndicator.
    /// </summary>
    object? _jobsIdleContent;
    StackPanel? _jobsProgressContent;
    Border? _jobsProgressFill;
    TextBlock? _jobsProgressLabel;

    /// <summary>刷新侧栏任务入口：无任务时仅显示“任务”，有任务时显示聚合进度。</summary>
    internal void RefreshJobIndicator()
    {
        if (!_navigation.TryGetValue("jobs", out var button)) return;
        // AllJobs returns a locked copy, so filtering here cannot race with NewJob or
        // ClearFinishedJobs.
        var active = AllJobs.Where(j => j.State == Job.JobState.Running).ToList();
        var progress = Kiln.Core.JobProgress.From(active);
        _taskbar?.Update(progress);
        if (active.Count == 0)
        {
            button.Content = _jobsIdleContent;
            AutomationProperties.SetName(button, Localization.T("任务", "Tasks"));
            return;
        }
        // 34 matches the track width set in BuildNavigation. A fraction of 0.5 gives a 17 px fill.
        _jobsProgressFill!.Width = 34 * progress.Fraction;
        _jobsProgressLabel!.Text = Localization.T($"{active.Count} 个任务", $"{active.Count} task{(active.Count == 1 ? "" : "s")}");
        button.Content = _jobsProgressContent;
        AutomationProperties.SetName(button, _jobsProgressLabel.Text);
    }

    /// <summary>把最终反馈交给主窗口：应用内通知优先，系统通知作为离开窗口后的补充。</summary>
    internal event Action<Job, JobFeedback>? JobCompleted;

    /// <summary>更改窗口尺寸；管理员诊断窗口不会写入用户的窗口偏好。</summary>
    public void ApplyWindowPreset(int preset)
    {
        // Out-of-range values are clamped first, so preset 5 becomes 2 and gives 1200×800. Any
        // value that is not 0 or 2 falls to the middle size.
        preset = Math.Clamp(preset, 0, 2);
        if (!IsDiagnostics) LauncherSettings.Shared.LauncherWindowPreset = preset;
        var (width, height) = preset switch { 0 => (920, 620), 2 => (1200, 800), _ => (1040, 680) };
        // AppWindow.Resize takes physical pixels. At a 1.5 scale, 1040×680 becomes 1560×1020.
        // Without a XamlRoot the scale is taken as 1.
        var scale = Shell.XamlRoot?.RasterizationScale ?? 1d;
        // Restoring first lets a maximized window take the new size, and the presenter then locks
        // resizing.
        if (AppWindow.Presenter is OverlappedPresenter presenter) { presenter.Restore(); presenter.IsResizable = false; }
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(width * scale), (int)(height * scale)));
    }

    internal void SetCaptionBackdrop(double? luminance = null)
    {
        _captionBackdropLuminance = luminance;
        ApplyCaptionContrast();
    }

    void ApplyCaptionContrast()
    {
        if (!AppWindowTitleBar.IsCustomizationSupported()) return;
        // Hysteresis keeps the color from flickering. Black switches to white only below 0.15,
        // while white stays until luminance reaches 0.21, so a value of 0.18 keeps whichever color
        // is current.
        _whiteCaption = _captionBackdropLuminance is double luminance
            ? luminance < (_whiteCaption ? .21 : .15)
            : Shell.ActualTheme == ElementTheme.Dark;
        var color = _whiteCaption ? Colors.White : Colors.Black;
        var titleBar = AppWindow.TitleBar;
        // Transparent backgrounds let the page backdrop show behind the caption buttons.
        titleBar.ButtonInactiveBackgroundColor = titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveForegroundColor = titleBar.ButtonForegroundColor =
            (titleBar.ButtonPressedForegroundColor = titleBar.ButtonHoverForegroundColor = color);
        // Hover and pressed states are the caption color at alpha 32 and 56 out of 255.
        titleBar.ButtonHoverBackgroundColor = Color.FromArgb(32, color.R, color.G, color.B);
        titleBar.ButtonPressedBackgroundColor = Color.FromArgb(56, color.R, color.G, color.B);
    }

    /// <summary>关闭账户弹窗并等它完成释放。</summary>
    public async Task CloseAccountsAsync()
    {
        var p = _accountPopup;
        if (p is null || !p.IsOpen) return;
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the Closed
        // handler itself.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnClosed(object? _, object? __) => closed.TrySetResult();
        // Subscribing before closing ensures the Closed event cannot be missed.
        p.Closed += OnClosed;
        try
        {
            // If the close cannot be queued, the method returns without waiting, and the finally
            // block still unsubscribes and detaches the child.
            if (!p.DispatcherQueue.TryEnqueue(() => p.IsOpen = false)) return;
            await closed.Task;
        }
        finally
        {
            p.Closed -= OnClosed;
            p.Child = null;
        }
    }

    public void AccountChanged() => AccountsUpdated?.Invoke();

    /// <summary>点击头像后弹出账户弹窗。</summary>
    public void ShowAccounts(FrameworkElement anchor)
    {
        // A second call while the popup is open acts as a toggle and only closes it.
        if (_accountPopup?.IsOpen == true) { _accountPopup.IsOpen = false; return; }
        var root = Shell.XamlRoot;
        // The anchor's bottom-left corner in root coordinates, used as the base for placement.
        var point = anchor.TransformToVisual(root.Content).TransformPoint(new Point(0, anchor.ActualHeight));
        var popup = new Popup
        {
            XamlRoot = root,
            IsLightDismissEnabled = true,
            ShouldConstrainToRootBounds = true
        };
        // Leaves 100 px of window height free, but never goes below 200.
        var page = new AccountsPage(compact: true) { MaxHeight = Math.Max(200, root.Size.Height - 100) };
        popup.Child = new Border
        {
            Width = 330,
            Padding = new Thickness(16),
            Background = Ui.Brush("KilnPanel"),
            BorderBrush = Ui.Brush("KilnEdge"),
            BorderThickness = new Thickness(1.5),
            Child = page
        };
        // Aligns the 330 px popup's right edge with the anchor's right edge, keeping 12 px from
        // the left and 342 (330 + 12) from the right. With a root width of 1040 and an anchor
        // right edge at 1000, the offset is 670, inside [12, 698].
        popup.HorizontalOffset = Math.Clamp(point.X + anchor.ActualWidth - 330, 12, Math.Max(12, root.Size.Width - 342));
        // Places the popup 6 px below the anchor, keeping its top at least 520 px above the window
        // bottom.
        popup.VerticalOffset = Math.Clamp(point.Y + 6, 12, Math.Max(12, root.Size.Height - 520));
        popup.Closed += (_, _) =>
        {
            // A newer popup may already be stored, so only the matching popup clears the field.
            if (ReferenceEquals(_accountPopup, popup))
            {
                _accountPopup = null;
            }

            // Close runs before light-dismiss finishes detaching the popup from WinUI’s keyboard/input root.
            // Deferring this teardown prevents the later native focus-restoration pass from touching disposed nodes.
            popup.DispatcherQueue.TryEnqueue(() => popup.Child = null);
            // QR 登录在弹窗关闭后写入弹窗拥有的 AccountStore；这里通知当前窗口重读，而不是再用独立实例刷新。
            AccountsUpdated?.Invoke();
        };
        // Stored before opening so a quick second call sees it as open.
        _accountPopup = popup;
        popup.IsOpen = true;
    }

    public MainWindow(bool diagnostics = false)
    {
        Current = this;
        _ = LauncherSettings.Shared; // 启动时读取并初始化设置
        InitializeComponent();
        Ui.ApplyTheme(Shell.ActualTheme);
        IsDiagnostics = diagnostics;
        // If no taskbar is available, _taskbar stays null and every use of it is null-conditional.
        try { _taskbar = new TaskbarProgress(WinRT.Interop.WindowNative.GetWindowHandle(this)); }
        catch (Exception ex) { Log.log("[Taskbar] " + ex.Friendly()); } // 无任务栏外壳时退化为空实现
        if (diagnostics) SetDiagnosticsRunning(true);
        // Swallows all keys, including the account accelerators, while diagnostics run.
        Shell.PreviewKeyDown += (_, args) =>
        {
            if (_diagnosticsRunning) args.Handled = true;
        };
        // Index 0 places the dot grid behind existing content. The hint overlay is added last so
        // it draws on top.
        ContentRegion.Children.Insert(0, new DotGridControl());
        ContentRegion.Children.Add(_hints);

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DragRegion);
        ApplyCaptionContrast();
        Shell.ActualThemeChanged += (_, _) => { Ui.ApplyTheme(Shell.ActualTheme); ApplyCaptionContrast(); };

        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"));
        Title = "Kiln";
        // An initial size before layout. The saved preset is applied on Loaded, once XamlRoot can
        // supply the rasterization scale.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1040, 680));
        Shell.Loaded += (_, _) => ApplyWindowPreset(LauncherSettings.Shared.LauncherWindowPreset);
        // Clipping keeps page content from drawing outside the content region as it resizes.
        ContentRegion.SizeChanged += (_, args) => ContentRegion.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(0, 0, args.NewSize.Width, args.NewSize.Height)
        };

        BuildNavigation();
        // The timer starts only after load and stops when the window closes, together with the
        // taskbar release.
        _jobsTimer.Tick += (_, _) => RefreshJobIndicator();
        Shell.Loaded += (_, _) => _jobsTimer.Start();
        Closed += (_, _) => { _jobsTimer.Stop(); _taskbar?.Dispose(); };
        // Ctrl+Alt+1–9 选择对应账户并重新加载当前页面。
        for (int i = 0; i < 9; i++)
        {
            // A per-iteration copy, because the lambda would otherwise capture the loop variable
            // shared by all nine handlers. Key 1 (i = 0) selects index 0.
            int index = i;
            var accelerator = new KeyboardAccelerator
            {
                Key = (VirtualKey)((int)VirtualKey.Number1 + i),
                Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu
            };
            accelerator.Invoked += (_, args) =>
            {
                if (!_diagnosticsRunning && !KilnDialog.IsOpen)
                {
                    AccountStore.Shared.SelectAt(index);
                    ReloadCurrentPage();
                }
                // Marked handled even when blocked, so the key combination never reaches page
                // content.
                args.Handled = true;
            };
            Shell.KeyboardAccelerators.Add(accelerator);
        }
        // Diagnostics windows start empty, and their content arrives through ShowDiagnostics.
        if (!diagnostics) NavigateTo("home");
    }

    void BuildNavigation()
    {
        // Clearing everything lets RefreshLanguage rebuild the sidebar with new titles without
        // duplicating buttons.
        NavigationItems.Children.Clear();
        FooterItems.Children.Clear();
        _navigation.Clear();
        AddNavigation("home", Localization.T("开始", "Play"), "\uE768", footer: false);
        AddNavigation("instances", Localization.T("版本", "Instances"), "\uE80A", footer: false);
        AddNavigation("download", Localization.T("下载", "Download"), "\uE896", footer: false);
        AddNavigation("setup", Localization.T("设置", "Settings"), "\uE713", footer: false);
        AddNavigation("jobs", Localization.T("任务", "Tasks"), "\uE9F9", footer: true);
        // Saves the plain icon-and-title content before the indicator can replace it.
        _jobsIdleContent = _navigation["jobs"].Content;
        _jobsProgressFill = new Border { Name = "SidebarJobFill", Height = 3, Width = 0, Background = Ui.Brush("KilnAccent"), HorizontalAlignment = HorizontalAlignment.Left };
        var jobsTrack = new Grid { Width = 34, Height = 3, Background = Ui.Brush("KilnStroke"), HorizontalAlignment = HorizontalAlignment.Center };
        jobsTrack.Children.Add(_jobsProgressFill);
        _jobsProgressLabel = Ui.Text("", 9.5);
        _jobsProgressLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _jobsProgressLabel.Foreground = Ui.Brush("KilnTextSecondary");
        _jobsProgressContent = Ui.Col(jobsTrack, _jobsProgressLabel);
        _jobsProgressContent.Spacing = 4;
        _jobsProgressContent.VerticalAlignment = VerticalAlignment.Center;
        // Called after the progress controls exist. "about" is added afterwards, so it sits below
        // "jobs" in the footer.
        RefreshJobIndicator();
        AddNavigation("about", Localization.T("关于", "About"), "\uE946", footer: true);
    }

    void AddNavigation(string tag, string title, string glyph, bool footer = false)
    {
        var icon = Ui.Col(new FontIcon { Glyph = glyph, FontSize = 15 }, Ui.Text(title, 10));
        icon.Spacing = 5;
        foreach (UIElement child in icon.Children) ((FrameworkElement)child).HorizontalAlignment = HorizontalAlignment.Center;

        var button = new Button
        {
            Content = icon,
            Width = 76,
            Height = 50,
            Padding = new Thickness(0),
            Style = (Style)Application.Current.Resources["KilnNavigationButton"]
        };
        button.Click += (_, _) => { if (!_diagnosticsRunning) NavigateTo(tag); };
        // Indexing instead of Add lets a repeated tag overwrite the earlier button.
        _navigation[tag] = button;
        (footer ? FooterItems : NavigationItems).Children.Add(button);
    }

    /// <summary>登记一个新的后台任务。</summary>
    public static Job NewJob(string title, bool silent = false)
    {
        var job = new Job(title, silent);
        // Subscribed before the job is listed, so a state change right after creation is not lost.
        job.StateChanged += JobStateChanged;
        lock (JobsGate) Jobs.Add(job);
        Current?.DispatcherQueue.TryEnqueue(() => Current?.RefreshJobIndicator());
        return job;
    }

    static void JobStateChanged(Job job, Job.JobState state)
    {
        // Running updates are ignored. The first other state unsubscribes, so completion is
        // handled once per job.
        if (state == Job.JobState.Running) return;
        job.StateChanged -= JobStateChanged;
        Current?.DispatcherQueue.TryEnqueue(() => Current?.CompleteJob(job));
    }

    void CompleteJob(Job job)
    {
        // Any state other than Success or Cancelled is labeled as failed.
        job.Stage = job.State switch
        {
            Job.JobState.Success => Localization.T("完成", "Done"),
            Job.JobState.Cancelled => Localization.T("已取消", "Cancelled"),
            _ => Localization.T("失败", "Failed")
        };
        RefreshJobIndicator();

        var feedback = JobFeedback.From(job);
        JobCompleted?.Invoke(job, feedback);

        // JobCompleted fires even in diagnostics or with no feedback. Hints and system
        // notifications are skipped in those cases.
        if (IsDiagnostics || feedback is null) return;
        Hint.Show(feedback.Hint, feedback.Kind);
        SystemIntegration.Notify(feedback.Title, feedback.Body, "tasks");
    }

    public static IReadOnlyList<Job> AllJobs
    {
        get { lock (JobsGate) return Jobs.ToList(); }
    }

    public static void ClearFinishedJobs()
    {
        // Running jobs are kept. Everything finished, cancelled or failed is dropped.
        lock (JobsGate) Jobs.RemoveAll(job => job.State != Job.JobState.Running);
    }

    public void NavigateTo(string tag)
    {
        // Import opens a dialog without changing the current page, highlight or stored tag.
        if (tag == "import")
        {
            ImportPage.ShowDialog(Shell.XamlRoot);
            return;
        }
        // Resets the caption to theme-based contrast, since a new page supplies its own backdrop.
        SetCaptionBackdrop();
        _detailInstance = null;
        _currentPage = tag;
        foreach (var (key, button) in _navigation)
        {
            // Tags without a sidebar button, such as "mods", leave every button unhighlighted.
            button.BorderThickness = new Thickness(key == tag ? 3 : 0, 0, 0, 0);
            button.BorderBrush = Ui.Brush("KilnAccent");
            button.Foreground = Ui.Brush(key == tag ? "KilnText" : "KilnTextSecondary");
        }

        // Unknown tags fall back to the home page. Every call builds a fresh page instance.
        RootFrame.Content = tag switch
        {
            "download" => new DownloadPage(),
            "mods" => new DownloadPage(ProjectType.Mod),
            "resourcepacks" => new DownloadPage(ProjectType.ResourcePack),
            "shaders" => new DownloadPage(ProjectType.Shader),
            "modpacks" => new DownloadPage(ProjectType.Modpack),
            "instances" => new InstancesPage(),
            "accounts" => new AccountsPage(),
            "setup" => new SetupPage(),
            "about" => new AboutPage(),
            "jobs" => new JobsPage(),
            _ => new HomePage()
        };
        // Home fills the frame, and every other page gets the same padded border used by
        // ShowInstance and ShowGameLog.
        if (RootFrame.Content is Page page && tag != "home")
        {
            RootFrame.Content = new Border { Padding = new Thickness(28, 48, 28, 24), Child = page };
        }
    }

    public void ReloadCurrentPage() => NavigateTo(_currentPage);

    public void RefreshLanguage()
    {
        BuildNavigation();
        if (_detailInstance is not null) ShowInstance(_detailInstance);
        else ReloadCurrentPage();
    }

    public void ShowInstance(McInstance instance)
    {
        SetCaptionBackdrop();
        _detailInstance = instance;
        // Remembers the instance for later sessions, except in diagnostics windows.
        if (!IsDiagnostics) LauncherSettings.Shared.SelectedInstance = instance.Name;
        RootFrame.Content = new Border { Padding = new Thickness(28, 48, 28, 24), Child = new InstanceDetailPage(instance) };
    }

    public void ShowGameLog(GameProcess game)
    {
        SetCaptionBackdrop();
        // _detailInstance is left as is, so a language refresh afterwards rebuilds the last detail
        // page if one was set.
        RootFrame.Content = new Border { Padding = new Thickness(28, 48, 28, 24), Child = new GameLogPage(game) };
    }

    internal void ShowDiagnostics(UIElement content) => RootFrame.Content = content;
}
