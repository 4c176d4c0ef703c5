/*
 * Two pages built entirely in code. The task page polls the shared job collection every half
 * second while it is loaded. Each pass it matches the jobs against a dictionary of row controls,
 * drops rows whose job is gone, adds rows for new jobs at the top, and lets every row re-read its
 * job's state. The about page is assembled once in its constructor from two static row builders.
 * Its header carries an update-check button that disables itself while the check runs.
 */
using Kiln.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace Kiln.App.Pages;

public sealed class JobsPage : Page
{
    private readonly Button _clear;
    private readonly StackPanel _list = new() { Spacing = 10 };
    /// <summary>
    /// Half-second polling interval. Ticks only call Reload, and the timer runs only between Loaded
    /// and Unloaded.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Keeps one row per job across ticks, so existing controls are reused and refreshed rather
    /// than rebuilt each pass.
    /// </summary>
    private readonly Dictionary<Job, TaskRow> _rows = new();
    private readonly FrameworkElement _empty = EmptyState();

    public JobsPage()
    {
        // Reload runs right after clearing so finished rows vanish at once instead of on the next
        // tick.
        _clear = Ui.Button(Localization.T("清除已结束的任务", "Clear finished tasks"), (_, _) =>
        {
            MainWindow.ClearFinishedJobs();
            Reload();
        });
        _clear.Name = "ClearFinishedTasks";
        _clear.HorizontalAlignment = HorizontalAlignment.Left;
        var root = new Grid { RowSpacing = 14 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(Ui.Header(Localization.T("任务", "Tasks")));
        // All three children stay in the column permanently; Reload decides whether the empty
        // state and the clear button are visible.
        var content = Ui.Col([_empty, _list, _clear]);
        content.Spacing = 10;
        var scroll = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Content = root;
        _timer.Tick += (_, _) => Reload();
        // Reload runs on Loaded as well as starting the timer, so the list is filled immediately
        // instead of after the first 500 ms. Stopping on Unloaded means a page that is not shown
        // does no polling.
        Loaded += (_, _) => { _timer.Start(); Reload(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    private void Reload()
    {
        var jobs = MainWindow.AllJobs;
        // The stale keys are copied with ToArray before any removal, because removing entries from
        // the dictionary while enumerating its Keys would throw.
        foreach (var job in _rows.Keys.Where(job => !jobs.Contains(job)).ToArray())
        {
            _list.Children.Remove(_rows[job]);
            _rows.Remove(job);
        }
        // Each unseen job gets its row inserted at index 0. New jobs A, B, C met in that order in
        // one pass end up displayed as C, B, A. Every row, old or new, is refreshed on every pass.
        foreach (var job in jobs)
        {
            if (!_rows.TryGetValue(job, out var row))
            {
                row = new TaskRow(job);
                _rows[job] = row;
                _list.Children.Insert(0, row);
            }
            row.Refresh();
        }
        _empty.Visibility = jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The clear button appears only if at least one job is not Running. With no jobs, Any is
        // false, so both rules agree that only the empty state shows.
        _clear.Visibility = jobs.Any(job => job.State != Job.JobState.Running) ? Visibility.Visible : Visibility.Collapsed;
    }

    private static FrameworkElement EmptyState()
    {
        // The icon is parsed from a XAML string at runtime so its stroke can resolve the theme
        // resource. That lets it follow the active theme like the text below it.
        var icon = (FrameworkElement)XamlReader.Load("<Canvas xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Width='30' Height='30'><Path Data='M3,12 L8,5 L22,5 L27,12 L27,25 L3,25 Z M3,14 L10,14 L12,18 L18,18 L20,14 L27,14' Stroke='{ThemeResource KilnTextTertiary}' StrokeThickness='1.5' StrokeLineJoin='Round'/></Canvas>");
        var text = Ui.Text(Localization.T("没有正在进行的任务", "No tasks"), 13);
        text.Foreground = Ui.Brush("KilnTextTertiary");
        text.HorizontalAlignment = HorizontalAlignment.Center;
        var state = Ui.Col([icon, text]);
        state.Name = "EmptyTasks";
        state.Spacing = 8;
        state.Margin = new Thickness(50);
        state.HorizontalAlignment = HorizontalAlignment.Center;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        return state;
    }

    /// <summary>
    /// One card per job. The constructor builds the fixed layout and the title once; Refresh
    /// rewrites every part that depends on the job's current state.
    /// </summary>
    private sealed class TaskRow : UserControl
    {
        private readonly Job _job;
        private readonly TextBlock _status = Ui.Text("", 11.5);
        private readonly TextBlock _detail = Ui.Text("", 11.5);
        private readonly TextBlock _percent = Ui.Text("", 12, Microsoft.UI.Text.FontWeights.SemiBold);
        private readonly FontIcon _icon = new() { FontSize = 18 };
        private readonly ProgressBar _progress = Ui.Progress(0, 1);
        private readonly Button _cancel;

        public TaskRow(Job job)
        {
            _job = job;
            Name = "TaskRow";
            Tag = job.Id;
            var grid = new Grid { ColumnSpacing = 12 };
            // Columns: fixed 24 px for the state icon, star width for title, progress and status,
            // and auto width for the cancel button.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(_icon);

            var titleRow = new Grid();
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _percent.Name = "TaskPercent";
            _percent.Foreground = Ui.Brush("KilnAccent");
            _progress.Name = "TaskProgress";
            _status.Name = "TaskStatus";
            titleRow.Children.Add(Ui.Text(job.Title, 13, Microsoft.UI.Text.FontWeights.SemiBold));
            Grid.SetColumn(_percent, 1);
            titleRow.Children.Add(_percent);

            var statusRow = new Grid { ColumnSpacing = 10 };
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A long error or stage text is capped at two lines with an ellipsis so a single row
            // cannot grow without bound.
            _status.MaxLines = 2;
            _status.TextTrimming = TextTrimming.CharacterEllipsis;
            statusRow.Children.Add(_status);
            Grid.SetColumn(_detail, 1);
            statusRow.Children.Add(_detail);

            var body = Ui.Col([titleRow, _progress, statusRow]);
            body.Spacing = 5;
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);
            // Clicking asks the job to cancel and disables the button so repeated clicks do not
            // call Cancel again. The button is not re-enabled; Refresh hides it once the job
            // leaves Running.
            _cancel = Ui.Button("×", (_, _) => { job.Cancel(); _cancel.IsEnabled = false; });
            _cancel.Name = "CancelTask";
            _cancel.Style = (Style)Application.Current.Resources["KilnIconButton"];
            ToolTipService.SetToolTip(_cancel, Localization.T("取消", "Cancel"));
            Grid.SetColumn(_cancel, 2);
            grid.Children.Add(_cancel);
            Content = Ui.Card("", grid);
        }

        public void Refresh()
        {
            var running = _job.State == Job.JobState.Running;
            // Success, Failed and Cancelled each get their own glyph and brush. Any other state,
            // including Running, falls to the default arm with the accent brush.
            _icon.Glyph = _job.State switch { Job.JobState.Success => "\uE73E", Job.JobState.Failed => "\uE7BA", Job.JobState.Cancelled => "\uE711", _ => "\uE896" };
            _icon.Name = "TaskIcon";
            _icon.Foreground = Ui.Brush(_job.State switch { Job.JobState.Success => "KilnGreen", Job.JobState.Failed => "KilnRed", Job.JobState.Cancelled => "KilnTextTertiary", _ => "KilnAccent" });
            // An error message takes precedence over the stage text. If the chosen text is empty,
            // a localized word for the finished state is used; a running job with an empty stage
            // shows nothing.
            _status.Text = _job.Error ?? _job.Stage;
            if (_status.Text.Length == 0) _status.Text = _job.State == Job.JobState.Failed ? Localization.T("失败", "Failed") : _job.State == Job.JobState.Cancelled ? Localization.T("已取消", "Cancelled") : _job.State == Job.JobState.Success ? Localization.T("已完成", "Completed") : "";
            _status.Foreground = _detail.Foreground = Ui.Brush(_job.State == Job.JobState.Failed ? "KilnRed" : "KilnTextSecondary");
            // File text and speed appear only while running. The speed part is added only when
            // Speed is positive, so a zero speed shows no suffix.
            _detail.Text = running ? _job.FileText + (_job.Speed > 0 ? "  " + Job.FormatSpeed(_job.Speed) : "") : "";
            // A NaN or infinite fraction becomes 0; anything else is clamped to 0..1. For example,
            // 0.734 shows as "73%" because the int cast truncates, and 1.2 clamps to 1 and shows
            // "100%".
            var fraction = double.IsFinite(_job.Fraction) ? Math.Clamp(_job.Fraction, 0, 1) : 0;
            _percent.Text = running ? $"{(int)(fraction * 100)}%" : "";
            _progress.Value = fraction;
            // Progress bar and cancel button show only while running. A finished row keeps its
            // icon and status text but loses both.
            _progress.Visibility = _cancel.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

public sealed class AboutPage : Page
{
    /// <summary>
    /// Shorthand so the many localized strings below stay on one line each.
    /// </summary>
    private static string T(string zh, string en) => Localization.T(zh, en);

    /// <summary>
    /// Fixed 100 px wide to match the last column of a credit row. Clicking starts a system launch
    /// of the URI without awaiting it.
    /// </summary>
    private static Button Link(string title, string url)
    {
        var b = Ui.Button(title, (_, _) => Windows.System.Launcher.LaunchUriAsync(new Uri(url)));
        b.Width = 100;
        b.VerticalAlignment = VerticalAlignment.Center;
        // The plain-text content set by Ui.Button is replaced with a non-wrapping TextBlock, so a
        // long title stays on one line inside the fixed width.
        b.Content = new TextBlock { Text = title, TextWrapping = TextWrapping.NoWrap, FontSize = 12.5 };
        return b;
    }

    /// <summary>
    /// Builds one credit row with icon, then title over detail text, then an optional link. When
    /// link is null, the 100 px third column stays empty, so the text column keeps the same width
    /// in every row.
    /// </summary>
    private static FrameworkElement Credit(string glyph, string title, string detail, Button? link = null)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(10, 8, 10, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 18, Foreground = Ui.Brush("KilnTextSecondary"), VerticalAlignment = VerticalAlignment.Center });
        var detailText = Ui.Text(detail, 11.5);
        detailText.Foreground = Ui.Brush("KilnTextSecondary");
        var body = Ui.Col([Ui.Text(title, 13, FontWeights.SemiBold), detailText]);
        body.Spacing = 4; body.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        if (link is not null) { Grid.SetColumn(link, 2); grid.Children.Add(link); }
        return grid;
    }

    public AboutPage()
    {
        // About header
        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        header.Children.Add(new Image { Source = new BitmapImage(new Uri("ms-appx:///Assets/AppIcon.png")), Width = 48, Height = 48, VerticalAlignment = VerticalAlignment.Center });
        var tagline = Ui.Text(T("为 Windows 打造的 Minecraft: Java Edition 启动器", "A Minecraft: Java Edition launcher built for Windows"), 12);
        tagline.Foreground = Ui.Brush("KilnTextSecondary");
        // Shows the app version, the OS version and the lowercased process architecture, joined by
        // middle dots.
        var system = Ui.Text($"{AppInfo.Version} · Windows {Environment.OSVersion.Version} · {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}", 11);
        system.Foreground = Ui.Brush("KilnTextSecondary");
        var info = Ui.Col([
            Ui.Text("Kiln", 18, FontWeights.Bold),
            tagline,
            system,
            Ui.Text(T("作者：SyviZa", "By SyviZa"), 12, FontWeights.Medium)]);
        info.Spacing = 3; Grid.SetColumn(info, 1); header.Children.Add(info);
        // The header's 110 px third column holds this 100 px button plus its 10 px right margin.
        var githubLink = Link("GitHub", "https://github.com/Ixletra/Kiln-Windows");
        githubLink.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(githubLink, 2); header.Children.Add(githubLink);

        // Credits
        var credits = Ui.Col([
            Credit("\uE77B", T("龙腾猫跃", "LTCat (龙腾猫跃)"), T("Plain Craft Launcher 2（PCL2）的作者。本启动器的部分思路受 PCL2 启发。", "Author of Plain Craft Launcher 2 (PCL2). Some ideas in this launcher were inspired by PCL2."), Link(T("主页", "Homepage"), "https://space.bilibili.com/11343203")),
            Credit("\uE7F4", "Plain Craft Launcher 2", T("一款出色的 Minecraft 启动器。", "An excellent Minecraft launcher."), Link("GitHub", "https://github.com/Meloong-Git/PCL")),
            Credit("\uE7B8", "HMCL", T("Forge / NeoForge 安装流程与崩溃分析的实现思路参考了 HMCL。", "The Forge / NeoForge install flow and crash analysis follow approaches used by HMCL."), Link("GitHub", "https://github.com/HMCL-dev/HMCL")),
            Credit("\uE968", "BMCLAPI (bangbang93)", T("提供 Minecraft 镜像下载源。", "Provides the Minecraft download mirror."), Link(T("网站", "Website"), "https://bmclapi.bangbang93.com")),
            Credit("\uE721", "Modrinth", T("Mod、资源包与光影的搜索与下载。", "Search and downloads for mods, resource packs and shaders.")),
            Credit("\uECAD", T("CurseForge 与社区镜像", "CurseForge & community mirrors"), T("CurseForge 上的 Mod 与资源；Curse.tools 提供无需密钥的公共代理。", "Mods and resources on CurseForge; Curse.tools provides a public proxy that needs no API key."), Link("Curse.tools", "https://curse.tools")),
            Credit("\uE8D7", "MCIM（z0z0r4）", T("提供 Minecraft 资源的社区镜像。", "A community mirror for Minecraft resources."), Link("MCIM", "https://mod.mcimirror.top")),
            Credit("\uE72E", "authlib-injector（yushijinhun）", T("外置登录与离线皮肤；在需要时下载，不随应用分发。", "Third-party login and offline skins; downloaded when needed, not bundled."), Link("GitHub", "https://github.com/yushijinhun/authlib-injector")),
        ]);
        // Zero spacing because each credit row already carries its own padding from Credit.
        credits.Spacing = 0;

        var note = Ui.Text(T("界面布局参考了 Lunar Client。", "The layout is inspired by Lunar Client."), 11.5);
        note.Foreground = Ui.Brush("KilnTextSecondary");
        var legal = Ui.Text(T("Minecraft 是 Mojang Studios 的商标。本软件不是 Mojang 或 Microsoft 的官方产品。请购买正版游戏。", "Minecraft is a trademark of Mojang Studios. This software is not an official Mojang or Microsoft product. Please buy the game."), 12);
        legal.Foreground = Ui.Brush("KilnTextSecondary");
        var buy = Link(T("购买 Minecraft", "Buy Minecraft"), "https://www.minecraft.net/store/minecraft-java-bedrock-edition-pc");
        // Widened from Link's default 100 px so the longer label fits, and left-aligned inside the
        // card.
        buy.Width = 160; buy.HorizontalAlignment = HorizontalAlignment.Left;

        var content = Ui.Col([
            Ui.Card("", header),
            Ui.Card(T("致谢", "Thanks"), credits, note),
            Ui.Card(T("法律信息", "Legal"), legal, buy, Ui.Text(T("许可：PolyForm Strict 1.0.0", "License: PolyForm Strict 1.0.0"), 11.5)),
        ]);
        content.Spacing = 14;

        // Outer grid: header with actions + scrollable content
        var root = new Grid { RowSpacing = 14 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The button is disabled for the whole check and re-enabled in finally, even if
        // CheckUpdate throws. Repeated clicks therefore cannot start overlapping checks.
        root.Children.Add(Ui.Header(T("关于", "About"), Ui.Button(T("检查更新", "Check for updates"), async (sender, _) =>
        {
            var button = (Button)sender;
            button.IsEnabled = false;
            try { await CheckUpdate(); }
            finally { button.IsEnabled = true; }
        })));
        var scroll = Ui.Scroll(content);
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Content = root;
    }

    /// <summary>
    /// Passes the current main window and a true flag to the shared update checker; the page itself
    /// only returns its task.
    /// </summary>
    private Task CheckUpdate() => AppUpdates.Check(MainWindow.Current, true);
}
