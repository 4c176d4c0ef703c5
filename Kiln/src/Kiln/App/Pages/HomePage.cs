/*
 * Shows the selected Minecraft instance over a DotScene stage, with a nine-slot hotbar for
 * switching instances, a play button that doubles as launch progress and cancel control, a
 * game-sessions list and patch-note cards. On Loaded the page scans instances (Reload →
 * UpdateInfo, which starts LoadCast and UpdateProgress), loads block textures, starts a 200 ms
 * timer that keeps calling UpdateProgress, and then fetches the notes. The launch job lives on
 * MainWindow and the dismissed-session set is static, so both outlast this page. Unloaded stops
 * both timers and bumps _castRevision so that a skin load still in flight is discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Kiln.App.DotScene;
using Kiln.Core;
using Kiln.Core.DotScene;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Kiln.App.Pages;

/// <summary>
/// A DotScene stage with a hotbar instance picker, the play button and the latest
/// Minecraft update notes.
/// </summary>
public sealed class HomePage : Page
{
    /// <summary>
    /// The scene fills the stage; UpdateInfo sets its Scene from the selected instance's version
    /// and LoadCast sets its Cast.
    /// </summary>
    readonly DotSceneControl _scene = new() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
    readonly StackPanel _hotbar = new() { Orientation = Orientation.Horizontal, Spacing = 0 };
    readonly TextBlock _title = Ui.Text("", 32, Microsoft.UI.Text.FontWeights.ExtraBold);
    readonly TextBlock _desc = Ui.Text("", 12.5);
    /// <summary>
    /// Starts as a single space, the same text _nameTimer restores when it clears the name.
    /// </summary>
    readonly TextBlock _slotName = Ui.Text(" ", 13, Microsoft.UI.Text.FontWeights.SemiBold);
    readonly TextBlock _playLabel = Ui.Text("", 19, Microsoft.UI.Text.FontWeights.ExtraBold);
    readonly TextBlock _playStatus = Ui.Text("", 11);
    /// <summary>
    /// UpdateProgress sets the width to 230 × launch fraction, matching the 230-wide button, and
    /// left alignment makes the fill grow left to right.
    /// </summary>
    readonly Border _playFill = new() { Background = Solid(0x3D8B2F), HorizontalAlignment = HorizontalAlignment.Left };
    readonly Button _playButton = new() { Width = 230, Height = 52, Padding = new Thickness(0) };
    readonly AccountChip _accountButton = Ui.AccountButton(onImage: true);
    readonly Grid _notes = new() { ColumnSpacing = 20 };
    readonly TextBlock _notesStatus = Ui.Text("", 12);
    /// <summary>
    /// While the page is loaded this timer calls UpdateProgress five times a second, so the launch
    /// job's progress is read by polling.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Clears the slot name 1.6 s after the most recent Pick, then stops itself.
    /// </summary>
    readonly DispatcherTimer _nameTimer = new() { Interval = TimeSpan.FromMilliseconds(1_600) };
    readonly StackPanel _running = new() { Spacing = 6 };
    /// <summary>
    /// Created in the constructor with no-op handlers; BuildUi attaches the real Click handlers.
    /// </summary>
    readonly Button _runningButton;
    readonly Button _dismissRuns;
    /// <summary>Game sessions (by id) whose row the user has closed. Kept for the process lifetime so
    /// reopening the page shows the same rows.</summary>
    static readonly HashSet<Guid> DismissedGames = new();
    /// <summary>The running-records dialog, while open. A field rather than a local so it can be
    /// hidden when no sessions remain, and so a second press can't stack a second copy.</summary>
    KilnDialog? _runningDialog;
    /// <summary>
    /// The public constructor passes the static DismissedGames here, so dismissals persist across
    /// page instances; fixture construction gets a fresh set unless one is supplied.
    /// </summary>
    readonly HashSet<Guid> _dismissed;
    /// <summary>
    /// Non-null only through the internal constructor: it replaces MainWindow.Games as the session
    /// source, and Loaded then skips the scan.
    /// </summary>
    readonly IReadOnlyList<GameProcess>? _gameFixtures;
    /// <summary>
    /// Hotbar order, at most nine entries; slot i and the key for digit i+1 both index this list.
    /// </summary>
    List<McInstance> _instances = new();
    McInstance? _selected;
    /// <summary>The running launch. Held by MainWindow, not here: the sidebar job row has to
    /// keep working no matter which page the user has opened.</summary>
    Job? _launchJob { get => MainWindow.LaunchJob; set => MainWindow.LaunchJob = value; }
    bool _loaded;
    /// <summary>
    /// Static, so the decoded look is shared by every page; LoadCast retries the fetch on each call
    /// while it is still null.
    /// </summary>
    static PlayerLook? _author;
    /// <summary>
    /// Each LoadCast and each Unloaded increments this, and a LoadCast applies its result only if
    /// the value is still the one it took, so only the newest call while loaded wins.
    /// </summary>
    int _castRevision;

    /// <summary>
    /// The app's constructor: no fixtures, plus the process-wide dismissed set.
    /// </summary>
    public HomePage() : this(null, DismissedGames) { }

    /// <summary>Internal seams only: the app never passes fixtures.</summary>
    internal HomePage(IReadOnlyList<GameProcess>? games, HashSet<Guid>? dismissed = null)
    {
        _gameFixtures = games;
        _dismissed = dismissed ?? new HashSet<Guid>();
        _runningButton = Ui.Button("", (_, _) => { });
        _dismissRuns = Ui.Button("×", (_, _) => { });
        BuildUi();
        // Forwarded only while loaded, so an unloaded page never sets the window's caption
        // backdrop.
        _scene.CaptionLuminanceChanged += luminance =>
        {
            if (_loaded) MainWindow.Current.SetCaptionBackdrop(luminance);
        };
        _timer.Tick += (_, _) => UpdateProgress();
        _nameTimer.Tick += (_, _) => { _slotName.Text = " "; _nameTimer.Stop(); };
        // Order matters: the instance list and play button are drawn before the awaited texture
        // load, and the timer starts only after that load.
        Loaded += async (_, _) =>
        {
            _loaded = true;
            if (_gameFixtures is not null)
            {
                // Deliberately skips the account/scene scan: fixtures only exercise the progress surface.
                UpdateProgress();
                _timer.Start();
                return;
            }
            // Account changes re-run UpdateInfo, which refreshes the account chip and reloads the
            // cast.
            MainWindow.Current.AccountsUpdated += UpdateInfo;
            Reload();
            UpdateProgress();
            // The instance folder is scanned a second time here (Reload already scanned it) to
            // pass the instances to the shared texture loader.
            await BlockTextures.Shared.Load(InstanceScanner.Scan(LauncherSettings.Shared.MinecraftFolder));
            _timer.Start();
            // Notes load last, so a slow network delays only the notes row.
            await LoadNotes();
        };
        // Undoes Loaded: unsubscribes from MainWindow, stops both timers and bumps _castRevision
        // so a pending LoadCast drops its result.
        Unloaded += (_, _) =>
        {
            MainWindow.Current.AccountsUpdated -= UpdateInfo;
            _loaded = false; _timer.Stop(); _nameTimer.Stop(); _castRevision++;
        };
    }

    /// <summary>
    /// Splits 0xRRGGBB with shifts; the byte casts keep the low eight bits. For 0x3D8B2F: R = 0x3D,
    /// G = 0x8B, B = 0x2F.
    /// </summary>
    static SolidColorBrush Solid(uint rgb, byte alpha = 255) =>
        new(Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    /// <summary>
    /// Drops Error instances, selects the saved instance by name or else the first scanned one, and
    /// fills the hotbar with the nine most recently played (never played sorts last). If the
    /// selection is not among them, the ninth is dropped and the selection is put in front: with
    /// twelve instances and the selection eleventh by recency, the hotbar is the selection followed
    /// by the top eight.
    /// </summary>
    void Reload()
    {
        var all = InstanceScanner.Scan(LauncherSettings.Shared.MinecraftFolder)
            .Where(i => i.Kind != McInstance.Category.Error).ToList();
        // The selection is chosen from the full list before trimming to nine, so an old instance
        // stays selected.
        _selected = all.FirstOrDefault(i => i.Name == LauncherSettings.Shared.SelectedInstance) ?? all.FirstOrDefault();
        _instances = all.OrderByDescending(i => i.Setup.LastPlayed ?? DateTime.MinValue).Take(9).ToList();
        if (_selected is not null && !_instances.Any(i => i.Name == _selected.Name))
        {
            // Keeps the hotbar at nine entries after the insert.
            if (_instances.Count == 9) _instances.RemoveAt(8);
            _instances.Insert(0, _selected);
        }
        UpdateInfo();
    }

    void BuildUi()
    {
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 180 });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = 238 });

        // The warm background shows wherever the scene draws nothing.
        var stage = new Grid { Name = "HomePixelRegion", Background = Solid(0x2B2219) };
        stage.Children.Add(_scene);
        // Transparent until 35% of the height, then darkening to about 62% black at the bottom,
        // behind the white title and hotbar; hit testing is off so it never blocks clicks.
        var shade = new Border
        {
            IsHitTestVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(0, 1),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(0, 0, 0, 0), Offset = 0.35 },
                    new GradientStop { Color = Color.FromArgb(0x9E, 0, 0, 0), Offset = 1 },
                },
            },
        };
        stage.Children.Add(shade);

        _title.Foreground = _desc.Foreground = _slotName.Foreground = Solid(0xFFFFFF);
        _desc.Opacity = 0.78;
        _title.TextWrapping = TextWrapping.NoWrap;
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        var hotbarFrame = new Border
        {
            Padding = new Thickness(2), Background = Solid(0x000000, 0x80),
            BorderBrush = Solid(0xFFFFFF, 56), BorderThickness = new Thickness(1),
            Child = _hotbar, HorizontalAlignment = HorizontalAlignment.Left,
        };
        var info = Ui.Col(_title, _desc, _slotName, hotbarFrame);
        info.Spacing = 6;

        // The glyph is drawn from Segoe Fluent Icons; with no selection the click does nothing.
        var settingsButton = Ui.Button("\uE713", (_, _) =>
        {
            if (_selected is not null) MainWindow.Current.ShowInstance(_selected);
        });
        settingsButton.FontFamily = new FontFamily("Segoe Fluent Icons");
        settingsButton.Width = 52; settingsButton.Height = 52;
        settingsButton.Foreground = Solid(0xFFFFFF); settingsButton.Background = Solid(0x000000, 0x73);
        ToolTipService.SetToolTip(settingsButton, Localization.T("版本设置", "Instance settings"));
        var playVisual = new Grid { Width = 230, Height = 52, Background = Solid(0x2B6620) };
        playVisual.Children.Add(_playFill);
        _playLabel.Foreground = _playStatus.Foreground = Solid(0xFFFFFF);
        _playLabel.HorizontalAlignment = _playStatus.HorizontalAlignment = HorizontalAlignment.Center;
        var playText = Ui.Col(_playLabel, _playStatus);
        playText.Spacing = 2; playText.VerticalAlignment = VerticalAlignment.Center;
        playVisual.Children.Add(playText);
        playVisual.Children.Add(new Border { Height = 3, Background = Solid(0x000000, 0x47), VerticalAlignment = VerticalAlignment.Bottom });
        _playButton.Content = playVisual;
        _playButton.Style = (Style)Application.Current.Resources["KilnNavigationButton"];
        // Three outcomes: a running launch is cancelled, no instance leads to the download page,
        // and otherwise the instance is launched.
        _playButton.Click += async (_, _) =>
        {
            if (_launchJob is not null) _launchJob.Cancel();
            else if (_selected is null) MainWindow.Current.NavigateTo("download");
            else await Play(new LaunchOptions());
        };
        // Both menu items go through Play, so they share its guards against no selection, a
        // running launch and a missing account.
        var playMenu = new MenuFlyout();
        var demoItem = new MenuFlyoutItem { Text = Localization.T("以试玩模式启动", "Play the demo") };
        demoItem.Click += async (_, _) => await Play(new LaunchOptions { Demo = true });
        var exportItem = new MenuFlyoutItem { Text = Localization.T("导出启动脚本…", "Export launch script…") };
        exportItem.Click += async (_, _) => await ExportScript();
        playMenu.Items.Add(exportItem);
        playMenu.Items.Add(demoItem);
        _playButton.ContextFlyout = playMenu;
        var actions = Ui.Row(settingsButton, _playButton);
        actions.Spacing = 8;
        actions.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(actions, 1);
        var bottomPanel = new Grid
        {
            Margin = new Thickness(28, 0, 28, 24),
            VerticalAlignment = VerticalAlignment.Bottom,
            ColumnSpacing = 24,
        };
        bottomPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottomPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bottomPanel.Children.Add(info);
        bottomPanel.Children.Add(actions);
        stage.Children.Add(bottomPanel);
        _accountButton.Margin = new Thickness(0, 48, 28, 0);
        _accountButton.HorizontalAlignment = HorizontalAlignment.Right;
        _accountButton.VerticalAlignment = VerticalAlignment.Top;
        stage.Children.Add(_accountButton);
        layout.Children.Add(stage);

        _runningButton.Name = "HomeRunningRecords";
        _runningButton.Visibility = _dismissRuns.Visibility = Visibility.Collapsed;
        // The dialog shows the page's own _running panel, which UpdateProgress keeps updating
        // while the dialog is open.
        _runningButton.Click += async (_, _) =>
        {
            if (_runningDialog is not null || KilnDialog.IsOpen) return;   // one open dialog, ever; re-entrancy guard
            _runningDialog = new() { XamlRoot = XamlRoot, Title = Localization.T("运行记录", "Game sessions"), Content = _running, CloseButtonText = Localization.T("关闭", "Close") };
            // The finally block clears the field however the dialog ends, so the button works
            // again.
            try { await _runningDialog.ShowAsync(); }
            finally { _runningDialog = null; }
        };
        _dismissRuns.Name = "DismissHomeSessions";
        _dismissRuns.Width = 28; _dismissRuns.MinWidth = 0; _dismissRuns.Padding = new Thickness(0);
        ToolTipService.SetToolTip(_dismissRuns, Localization.T("隐藏运行记录（不结束游戏）", "Hide sessions (keep games running)"));
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_dismissRuns, Localization.T("隐藏运行记录", "Hide game sessions"));
        // Hides every session the source currently lists, already-hidden ones included; processes
        // are not touched.
        _dismissRuns.Click += (_, _) =>
        {
            foreach (var g in SessionGames) _dismissed.Add(g.Id);
            UpdateProgress();
        };
        // Four equal columns, one per patch-note card.
        for (var i = 0; i < 4; i++)
            _notes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var noteBar = new Grid { Height = 28, ColumnSpacing = 12 };
        noteBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        noteBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var noteTitle = Ui.Row(Ui.Text(Localization.T("Minecraft 更新", "Minecraft updates"), 13, Microsoft.UI.Text.FontWeights.SemiBold), _notesStatus);
        noteTitle.VerticalAlignment = VerticalAlignment.Center;
        noteBar.Children.Add(noteTitle);
        var recordsAndDismiss = Ui.Row(_runningButton, _dismissRuns);
        recordsAndDismiss.Spacing = 6; Grid.SetColumn(recordsAndDismiss, 1);
        noteBar.Children.Add(recordsAndDismiss);
        var bottom = Ui.Col(noteBar, _notes);
        bottom.Spacing = 12;
        bottom.Margin = new Thickness(28, 18, 28, 24);
        Grid.SetRow(bottom, 1);
        layout.Children.Add(bottom);

        // Virtual key 49 is the digit 1 key, so digits 1–9 pick hotbar slots 0–8; the key is
        // marked handled even when a dialog is open or the slot is empty.
        for (var i = 0; i < 9; i++)
        {
            // Copied per iteration so each handler keeps its own slot index.
            var index = i;
            var a = new KeyboardAccelerator { Key = (Windows.System.VirtualKey)(49 + i) };
            a.Invoked += (_, e) =>
            {
                if (!KilnDialog.IsOpen && index < _instances.Count) Pick(_instances[index]);
                e.Handled = true;
            };
            KeyboardAccelerators.Add(a);
        }
        var enter = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Enter };
        // Mirrors the play button's click, but marks the key handled first, so Enter is consumed
        // even when a dialog blocks the action.
        enter.Invoked += async (_, e) =>
        {
            e.Handled = true;
            if (KilnDialog.IsOpen) return;
            if (_launchJob is not null) _launchJob.Cancel();
            else if (_selected is null) MainWindow.Current.NavigateTo("download");
            else await Play(new LaunchOptions());
        };
        KeyboardAccelerators.Add(enter);

        Content = layout;
    }

    /// <summary>
    /// Saves the choice to settings, redraws through UpdateInfo and shows the name under the title.
    /// </summary>
    void Pick(McInstance instance)
    {
        _selected = instance;
        LauncherSettings.Shared.SelectedInstance = instance.Name;
        UpdateInfo();
        _slotName.Text = instance.Name;
        // Stop then Start restarts the 1.6 s countdown, so rapid picks keep the latest name
        // visible.
        _nameTimer.Stop();
        _nameTimer.Start();
    }

    /// <summary>
    /// Rebuilds all nine slots from scratch on every call; slots past the list end are inert, and
    /// the selected slot (matched by name, not reference) gets a solid 2-pixel border. It then
    /// refreshes the account chip, starts a cast load without awaiting it, and redraws the play
    /// button, whose label depends on whether anything is selected.
    /// </summary>
    void UpdateInfo()
    {
        var current = _selected;
        _title.Text = current?.Name ?? Localization.T("还没有安装游戏", "No game installed yet");
        _desc.Text = current?.Description
            ?? Localization.T("先下载一个版本，安装完成后会出现在这里。", "Download a version first; it will show up here once installed.");
        // With nothing selected the scene is cleared.
        _scene.Scene = current is null ? null : DotScenes.SceneFor(current.VanillaVersion);
        _hotbar.Children.Clear();
        for (var i = 0; i < 9; i++)
        {
            var instance = i < _instances.Count ? _instances[i] : null;
            var selected = instance is not null && instance.Name == current?.Name;
            var cell = new Grid { Width = 42, Height = 42, Background = Solid(0xFFFFFF, 0x0A) };
            if (instance is not null) cell.Children.Add(BlockIconControl.For(instance.Icon, 26));
            var number = Ui.Text($"{i + 1}", 8.5, Microsoft.UI.Text.FontWeights.Bold);
            number.Foreground = Solid(0xFFFFFF, 0x73);
            number.Margin = new Thickness(3); number.VerticalAlignment = VerticalAlignment.Top;
            cell.Children.Add(number);
            var slot = new Button { Width = 42, Height = 42, Padding = new Thickness(0) };
            slot.Content = cell;
            slot.Style = (Style)Application.Current.Resources["KilnNavigationButton"];
            slot.BorderBrush = Solid(0xFFFFFF, selected ? (byte)255 : (byte)31);
            slot.BorderThickness = new Thickness(selected ? 2 : 1);
            slot.Click += (_, _) => { if (instance is not null) Pick(instance); };
            ToolTipService.SetToolTip(slot, instance?.Name ?? "");
            _hotbar.Children.Add(slot);
        }
        // The instance's own account when one is selected, otherwise the store's selected account.
        var account = current is null ? AccountStore.Shared.Selected : AccountStore.Shared.AccountFor(current.Setup);
        _accountButton.Refresh(current);
        // Not awaited; the revision check in LoadCast discards stale results.
        _ = LoadCast(account);
        UpdateProgress();
    }

    void ShowAccounts() => MainWindow.Current.ShowAccounts(_accountButton);

    /// <summary>The cast: the account's saved skin, or the selected profile's premium skin.
    /// Anything that can't be loaded keeps the default player.</summary>
    async Task LoadCast(Account? account)
    {
        // Taken before any await; compared again at the end to detect a newer call or an unload.
        var revision = ++_castRevision;
        var player = PlayerLook.Steve;
        try
        {
            // A saved skin naming a premium profile is replaced by that profile's file and slim
            // flag; a relative file name is resolved through Skins.SkinPath.
            if (account?.Skin is { IsEmpty: false } saved)
            {
                var file = saved.File;
                var slim = saved.Slim;
                if (saved.Premium is { } premiumName) (file, slim) = await Skins.Premium(premiumName);
                if (file is not null)
                    player = DecodeSkin(Path.IsPathRooted(file) ? file : Skins.SkinPath(file), slim) ?? player;
            }
            else if (account is { Kind: Account.AccountKind.Microsoft })
            {
                var (url, slim) = await Skins.Premium(account.Name);
                if (url is not null && DecodeSkin(url, slim) is { } premium) player = premium;
            }
            // The author look is fetched for a fixed profile name and reused by later calls once
            // decoded.
            if (_author is null)
            {
                var (authorUrl, authorSlim) = await Skins.Premium("SyviZa");
                _author = DecodeSkin(authorUrl, authorSlim);
            }
        }
        catch (Exception e) { Log.log($"[Scene] {e.Friendly()}"); }
        // Applied only if the page is still loaded and no later LoadCast or unload has run; the
        // author falls back to Alex.
        if (_loaded && revision == _castRevision)
            _scene.Cast = new SceneCast { Player = player, Author = _author ?? PlayerLook.Alex };
    }

    /// <summary>Decodes a skin PNG file into a player look; null when it can't be read.</summary>
    internal static PlayerLook? DecodeSkin(string path, bool slim)
    {
        try
        {
            // The stream is disposed on return, and any open or decode error yields null.
            using var stream = File.OpenRead(path);
            return DecodeSkin(stream, slim);
        }
        catch { return null; }
    }

    internal static PlayerLook? DecodeSkin(Stream stream, bool slim)
    {
        try
        {
            // The WinRT decoder is async; running it in Task.Run and blocking on Result makes this
            // method synchronous, and because the awaits run on the thread pool they don't need
            // the caller's thread to resume.
            var decoder = Task.Run(async () => await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream.AsRandomAccessStream()).AsTask()).Result;
            var pixels = Task.Run(async () =>
            {
                // Asks for raw 8-bit BGRA with straight alpha, no transform, EXIF rotation or
                // colour management, so FromSkin receives the file's pixels at the decoder's size.
                var data = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Straight, new Windows.Graphics.Imaging.BitmapTransform(),
                    Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
                return data.DetachPixelData();
            }).Result;
            return PlayerLook.FromSkin(pixels, (int)decoder.PixelWidth, (int)decoder.PixelHeight, slim);
        }
        catch { return null; }
    }

    /// <summary>
    /// Ignores the result if the page unloaded during the download. Entries without a version are
    /// skipped but still count toward the first four, so fewer than four cards can appear.
    /// </summary>
    async Task LoadNotes()
    {
        try
        {
            var json = await Net.json("https://launchercontent.mojang.com/v2/javaPatchNotes.json");
            if (!_loaded) return;
            _notes.Children.Clear();
            foreach (var entry in json["entries"].Array.Take(4))
            {
                if (entry["version"].String is not string version) continue;
                var image = new Image { Height = 92, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
                if (entry["image"]["url"].String is string path)
                    image.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(new Uri("https://launchercontent.mojang.com"), path));
                var text = Ui.Text(entry["title"].String ?? version, 12.5, Microsoft.UI.Text.FontWeights.Medium);
                text.MaxLines = 2;
                // Only type "release" is labelled Release; any other type is labelled Snapshot.
                var kind = Ui.Text((entry["type"].String == "release" ? Localization.T("正式版", "Release") : Localization.T("快照", "Snapshot")) + " " + version, 11.5);
                kind.Foreground = Ui.Brush("KilnTextSecondary");
                var col = Ui.Col(text, kind);
                col.Spacing = 6; col.Padding = new Thickness(12, 10, 12, 14);
                var card = Ui.Col(image, col);
                card.Spacing = 0;
                var button = new Button
                {
                    Content = card, Padding = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Top,
                    Style = (Style)Application.Current.Resources["KilnNavigationButton"],
                };
                // Opens the version's wiki page in the browser; the version is escaped for the URL
                // and the launch is not awaited.
                button.Click += (_, _) => Windows.System.Launcher.LaunchUriAsync(
                    new Uri("https://minecraft.wiki/w/Java_Edition_" + Uri.EscapeDataString(version)));
                // The column is the current card count, so cards fill columns left to right with
                // no gaps when entries are skipped.
                Grid.SetColumn(button, _notes.Children.Count);
                _notes.Children.Add(button);
            }
        }
        catch
        {
            // Any exception while fetching or building the cards shows the connection message, if
            // the page is still loaded.
            if (_loaded) _notesStatus.Text = Localization.T("无法加载更新日志，请检查网络。", "Couldn't load the update notes. Check your connection.");
        }
    }

    /// <summary>The page-local source: the suite's games, or the fixtures this page was
    /// constructed with.</summary>
    IEnumerable<GameProcess> SessionGames => _gameFixtures ?? MainWindow.Games;

    /// <summary>Re-reads the shared process list — called when the suite's set of games changes.</summary>
    internal void RefreshRunningGames() => UpdateProgress();

    /// <summary>The play button is the launch's always-visible handle: the fill left to
    /// right with the stage text over it. Clicking mid-launch cancels. The records button
    /// counts the launched processes.</summary>
    void UpdateProgress()
    {
        var launch = _launchJob;
        // With no launch the fill is full width; at fraction 0.4 it is 92 px wide.
        _playFill.Width = 230 * (launch?.Fraction ?? 1);
        _playLabel.Text = launch is null ? (_selected is null ? Localization.T("下载游戏", "Get the game") : Localization.T("开始游戏", "Play"))
            : launch.Stage;
        _playLabel.FontSize = launch is null ? 19 : 14;
        // Shows the speed when it is positive, otherwise the fraction as a whole-number
        // percentage.
        _playStatus.Text = launch is null ? ""
            : launch.Speed > 0 ? Job.FormatSpeed(launch.Speed) : $"{launch.Fraction:P0}";
        _playStatus.Visibility = launch is null ? Visibility.Collapsed : Visibility.Visible;
        // Dismissed sessions are left out of both the counter and the rows.
        var games = SessionGames.Where(g => !_dismissed.Contains(g.Id)).ToList();
        // The counter names what these records are: sessions the user has launched.
        _runningButton.Content = Localization.T($"运行记录 · {games.Count}", $"Sessions · {games.Count}");
        _runningButton.Visibility = _dismissRuns.Visibility = games.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Closes an open dialog once the last session is gone or hidden.
        if (games.Count == 0) _runningDialog?.Hide();
        // Rebuild the list only when what it shows changed — a container rebuild mid-click
        // swallows the button-up and the row's buttons stop responding entirely.
        var shown = games.Take(3).ToList();
        // The stamp holds the count plus id, state and exit code of each shown session, for
        // example "2:<id>:Running:|<id>:Exited:0"; a null exit code prints as empty.
        var stamp = $"{games.Count}:" + string.Join("|", shown.Select(g => $"{g.Id}:{g.State}:{g.ExitCode}"));
        if (_running.Tag as string == stamp) return;
        _running.Tag = stamp;
        _running.Children.Clear();
        foreach (var game in shown)
        {
            var log = Ui.Button(Localization.T("查看日志", "View log"), (_, _) => MainWindow.Current.ShowGameLog(game));
            var kill = Ui.Button(Localization.T("结束", "Stop"), (_, _) => game.Kill());
            // Any state not listed is shown as a crash with its exit code, or -1 when there is
            // none.
            var state = game.State switch
            {
                GameProcess.GameState.Starting => Localization.T("正在等待游戏窗口", "Waiting for game window"),
                GameProcess.GameState.Running or GameProcess.GameState.Visible => Localization.T("运行中", "Running"),
                GameProcess.GameState.Exited => Localization.T("已退出", "Exited"),
                _ => Localization.T($"崩溃了，退出码 {game.ExitCode ?? -1}", $"Crashed, exit code {game.ExitCode ?? -1}"),
            };
            var detail = Ui.Text(game.InstanceName, 12.5, Microsoft.UI.Text.FontWeights.Medium);
            detail.MaxLines = 1; detail.TextTrimming = TextTrimming.CharacterEllipsis;
            var status = Ui.Text(state, 12);
            status.MaxLines = 1; status.TextTrimming = TextTrimming.CharacterEllipsis;
            var text = Ui.Col(detail, status);
            text.Spacing = 2;
            // Killing a finished game is meaningless, so the exited row omits the control entirely rather than rendering an inert button.
            var active = game.State is GameProcess.GameState.Starting or GameProcess.GameState.Running or GameProcess.GameState.Visible;
            // Hides only this session and redraws; the game keeps running.
            var dismiss = Ui.Button("×", (_, _) => { _dismissed.Add(game.Id); UpdateProgress(); });
            dismiss.Name = $"DismissGame_{game.Id:N}";
            ToolTipService.SetToolTip(dismiss, Localization.T("隐藏这条记录（不结束游戏）", "Hide this session (keep game running)"));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(dismiss, Localization.T($"隐藏 {game.InstanceName} 的运行记录", $"Hide session for {game.InstanceName}"));
            var row = Ui.RecordRow(text, active ? new Button[] { log, kill, dismiss } : new Button[] { log, dismiss });
            // The × is 28 wide.
            dismiss.Width = 28; dismiss.Padding = new Thickness(0);
            _running.Children.Add(row);
        }
    }

    async Task ExportScript()
    {
        // Same guards as Play: needs a selection and no running launch.
        if (_selected is null || _launchJob is not null) return;
        var picker = new KilnFileSavePicker
        {
            SuggestedFileName = _selected.Name,
            FileTypeChoices = { { "Batch (.bat)", new List<string> { ".bat" } } },
        };
        // A cancelled picker returns null and nothing runs; otherwise the chosen path goes to Play
        // as LaunchOptions.ExportScript.
        if (await picker.PickSaveFileAsync() is { } file)
            await Play(new LaunchOptions { ExportScript = file.Path });
    }

    async Task Play(LaunchOptions options)
    {
        // Does nothing with no selection or while a launch is running.
        if (_selected is null || _launchJob is not null) return;
        // Copied so a Pick during the awaited launch does not change its target.
        var instance = _selected;
        // Without an account for this instance, the accounts page opens instead of launching.
        if (AccountStore.Shared.AccountFor(instance.Setup) is null)
        {
            MainWindow.Current.NavigateTo("accounts");
            return;
        }
        // Cancellation is silent; other errors are shown only while the page is loaded, and the
        // finally block always redraws the play button.
        try { await LaunchCoordinator.Launch(instance, options); }
        catch (OperationCanceledException) { /* the user cancelled the launch */ }
        catch (Exception e) { if (_loaded) await Ui.ShowError(XamlRoot, e); }
        finally { UpdateProgress(); }
    }
}
