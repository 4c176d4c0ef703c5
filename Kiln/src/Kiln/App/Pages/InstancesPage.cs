/*
 * Lists the game instances found in the selected game folder, grouped by kind, with a name filter,
 * a menu for each instance and a folder switcher. Reload rebuilds the whole list from a fresh scan
 * each time it runs: on load, on every keystroke in the search box, after a folder switch, after a
 * delete and after file changes under versions/. Watch and the debounce timer work together:
 * watcher events are moved onto the UI thread and restart the timer, so a burst of changes ends in
 * one reload 400 ms after the last event. Unloading disposes the watcher and stops the timer, and
 * loading again calls Reload and Watch.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.System;
using Kiln.App.DotScene;
using Kiln.Core;

namespace Kiln.App.Pages;

public sealed class InstancesPage : Page
{
    /// <summary>
    /// Passes both language variants of each label to Localization.T.
    /// </summary>
    static string T(string zh, string en) => Localization.T(zh, en);

    readonly StackPanel _list = new() { Spacing = 0 };
    readonly TextBox _search = new() { PlaceholderText = T("按名称筛选", "Filter by name") };
    readonly TextBlock _folder = Ui.Text("", 11.5);
    /// <summary>
    /// Each watcher event restarts this timer, and its Tick stops it first, so it fires once per
    /// burst of changes.
    /// </summary>
    readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(400) };

    public InstancesPage()
    {
        var root = new Grid { RowSpacing = 14 };
        // Rows 0–2 size to the header, folder path and search box, and row 3 takes the remaining
        // height for the scrolling list.
        for (var i = 0; i < 3; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        root.Children.Add(Ui.Header(T("版本", "Instances"),
            Ui.Button(T("切换文件夹…", "Game folders…"), (_, _) => FolderMenu()),
            Ui.Button(T("导入…", "Import…"), (_, _) => MainWindow.Current.NavigateTo("import")),
            Ui.Button(T("安装新版本", "Install a version"), (_, _) => MainWindow.Current.NavigateTo("download"))));

        // The label is set once here, so each folder switch in FolderMenu updates it itself.
        _folder.Text = LauncherSettings.Shared.MinecraftFolder;
        _folder.TextTrimming = TextTrimming.CharacterEllipsis;
        _folder.MaxLines = 1;
        Grid.SetRow(_folder, 1);
        root.Children.Add(_folder);

        Grid.SetRow(_search, 2);
        root.Children.Add(_search);

        var scroll = new ScrollViewer { Content = _list };
        Grid.SetRow(scroll, 3);
        root.Children.Add(scroll);

        // Each keystroke runs a full Reload, including a new folder scan, without going through
        // the debounce timer.
        _search.TextChanged += (_, _) => Reload();
        _debounce.Tick += (_, _) =>
        {
            // Stopping before Reload makes the repeating timer act as a one-shot.
            _debounce.Stop();
            Reload();
        };
        Loaded += (_, _) =>
        {
            Reload();
            // Watch disposes any earlier watcher, so repeated Loaded events do not stack watchers.
            Watch();
        };
        Unloaded += (_, _) =>
        {
            // File events stop while the page is off screen, and Loaded creates a new watcher.
            _watcher?.Dispose();
            _watcher = null;
            _debounce.Stop();
        };
        Content = root;
    }

    FileSystemWatcher? _watcher;

    /// Entries appear without manual refresh: changes under versions/ trigger a debounced reload.
    void Watch()
    {
        // Disposing first stops the previous folder from being watched after a folder switch.
        _watcher?.Dispose();
        var versions = Path.Combine(LauncherSettings.Shared.MinecraftFolder, "versions");
        // With no versions folder, no watcher is created, so entries that appear there later show
        // up only after another reload.
        if (!Directory.Exists(versions)) return;
        // FileSystemWatcher raises events off the UI thread, and TryEnqueue moves the timer
        // restart onto the page's dispatcher queue, which DispatcherTimer belongs to.
        void Changed(object sender, FileSystemEventArgs e) => DispatcherQueue.TryEnqueue(() =>
        {
            _debounce.Stop();
            _debounce.Start();
        });
        // IncludeSubdirectories makes files created, deleted or renamed inside each version's own
        // folder count as well.
        _watcher = new FileSystemWatcher(versions)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };
        _watcher.Created += Changed;
        _watcher.Deleted += Changed;
        _watcher.Renamed += Changed;
    }

    void Reload()
    {
        // Clears everything, including the column header row and any empty-state card, before
        // rebuilding.
        _list.Children.Clear();
        var all = InstanceScanner.Scan(LauncherSettings.Shared.MinecraftFolder);
        // An empty query keeps every instance; otherwise the match is a case-insensitive
        // substring, so "FAB" matches "1.20-Fabric".
        var query = _search.Text.Trim();
        var items = all.Where(i =>
            string.IsNullOrEmpty(query) || i.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        _list.Children.Add(MakeColumns(
            Ui.Text(T("名称", "Name"), 11.5), Ui.Text(T("运行方式", "Runs as"), 11.5),
            Ui.Text(T("上次游玩", "Last played"), 11.5), Ui.Text(T("游戏时长", "Play time"), 11.5), new Border()));

        // Sections follow the numeric order of the Category values, not the alphabet, and only
        // kinds that have matching instances get a section.
        foreach (var group in items.GroupBy(i => i.Kind).OrderBy(g => g.Key))
        {
            var title = group.Key switch
            {
                McInstance.Category.Modded => T("装有 Mod 加载器", "With a mod loader"),
                McInstance.Category.Release => T("原版", "Vanilla"),
                McInstance.Category.Snapshot => T("快照", "Snapshots"),
                McInstance.Category.Old => T("远古版本", "Old alpha and beta"),
                McInstance.Category.AprilFool => T("愚人节版本", "April Fools"),
                _ => T("无法识别", "Unrecognized")
            };
            // The heading carries the count of the section's items, e.g. "Vanilla  3".
            var heading = Ui.Text($"{title}  {group.Count()}", 12, Microsoft.UI.Text.FontWeights.SemiBold);
            heading.Margin = new Thickness(10, 16, 0, 6);
            _list.Children.Add(heading);

            foreach (var instance in group)
            {
                var name = Ui.Text(instance.Name, 13, Microsoft.UI.Text.FontWeights.Medium);
                name.TextWrapping = TextWrapping.NoWrap;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                var mark = new Grid { ColumnSpacing = 12 };
                mark.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                mark.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                mark.Children.Add(BlockIconControl.For(instance.Icon, 26));
                Grid.SetColumn(name, 1);
                mark.Children.Add(name);
                // InstanceMenu builds a new flyout on each call, so the ··· button and the card's
                // context menu each get their own.
                var menu = InstanceMenu(instance);
                var actions = new Button { Content = "···", Flyout = menu };
                var row = MakeColumns(
                    mark,
                    Ui.Text(instance.Description, 11.5),
                    Ui.Text(instance.Setup.LastPlayed?.ToLocalTime().ToString("yyyy-MM-dd") ?? "—", 11.5),
                    Ui.Text(McInstance.FormatPlayTime(instance.Setup.PlayTime, false) ?? "—", 11.5),
                    actions);
                var card = new Button
                {
                    Content = row,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(0),
                    Style = (Style)Application.Current.Resources["KilnNavigationButton"],
                    ContextFlyout = InstanceMenu(instance)
                };
                // The ··· button is a button of its own, so clicking it opens its flyout rather
                // than the instance page.
                card.Click += (_, _) => MainWindow.Current.ShowInstance(instance);
                _list.Children.Add(card);
            }
        }
        // Shown when the scan finds nothing or the filter matches nothing, below the column header
        // row.
        if (items.Count == 0)
            _list.Children.Add(Ui.Card(T("没有版本", "No instances"),
                Ui.Text(T("安装一个版本，或者切换到已有的 Minecraft 文件夹。",
                    "Install a version or switch to an existing Minecraft folder."), null),
                Ui.Button(T("安装新版本", "Install a version"), (_, _) => MainWindow.Current.NavigateTo("download"))));
    }

    /// <summary>
    /// The header row and every instance row go through this, so their columns line up; each
    /// element goes into the column matching its index, and callers pass five.
    /// </summary>
    static Grid MakeColumns(params UIElement[] content)
    {
        var grid = new Grid { Padding = new Thickness(10, 7, 10, 7), ColumnSpacing = 12 };
        // -1 marks the name column, which takes all leftover width; the others are fixed pixel
        // widths.
        double[] widths = [-1, 150, 110, 80, 36];
        foreach (var w in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w)
            });
        for (var i = 0; i < content.Length; i++)
        {
            Grid.SetColumn((FrameworkElement)content[i], i);
            grid.Children.Add(content[i]);
        }
        return grid;
    }

    MenuFlyout InstanceMenu(McInstance instance)
    {
        var menu = new MenuFlyout();
        // Local helper that adds an item to this flyout and runs the given action on click.
        void Item(string title, Action action)
        {
            var item = new MenuFlyoutItem { Text = title };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Item(T("版本设置", "Instance settings"), () => MainWindow.Current.ShowInstance(instance));
        // The launch task is discarded, so its result is not awaited or checked.
        Item(T("打开文件夹", "Open folder"), () => _ = Windows.System.Launcher.LaunchFolderPathAsync(instance.GameDir));
        Item(T("复制启动链接", "Copy launch link"), () => SystemIntegration.CopyLaunchLink(instance));
        Item(T("创建桌面快捷方式", "Create desktop shortcut"), () => SystemIntegration.CreateShortcut(instance));
        // This async lambda runs as an Action, so its own try/catch is what shows any error to the
        // user.
        Item(T("删除…", "Delete…"), async () =>
        {
            try
            {
                // Deletion is refused while other instances depend on this one; their names are
                // shown and no confirmation dialog opens.
                var dependents = InstanceManager.DependentsOf(instance);
                if (dependents.Count > 0)
                {
                    await Ui.ShowError(XamlRoot,
                        T("这些版本依赖它：", "These instances depend on it: ") + string.Join(", ", dependents));
                    return;
                }
                var dialog = new KilnDialog
                {
                    XamlRoot = XamlRoot,
                    Title = T("删除版本", "Delete instance"),
                    Content = instance.Name,
                    PrimaryButtonText = T("移到回收站", "Move to Recycle Bin"),
                    CloseButtonText = T("取消", "Cancel")
                };
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    // Reload runs at once rather than waiting for the watcher, which will also
                    // schedule a debounced reload for the same deletion.
                    Recycle.Delete(instance.Dir);
                    Reload();
                }
            }
            catch (Exception except)
            {
                await Ui.ShowError(XamlRoot, except);
            }
        });
        return menu;
    }

    void FolderMenu()
    {
        var menu = new MenuFlyout();
        // Combines the default folder, the current folder and the extra folders, dropping
        // duplicates that differ only in letter case.
        foreach (var folder in new[] { Paths.DefaultMinecraft, LauncherSettings.Shared.MinecraftFolder }
                     .Concat(LauncherSettings.Shared.ExtraFolders).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var item = new MenuFlyoutItem { Text = folder };
            item.Click += (_, _) =>
            {
                // Order matters: the setting changes first so Reload scans the new folder and
                // Watch moves the watcher there.
                LauncherSettings.Shared.MinecraftFolder = folder;
                _folder.Text = folder;
                Reload();
                Watch();
            };
            menu.Items.Add(item);
        }
        var add = new MenuFlyoutItem { Text = T("添加游戏文件夹…", "Add game folder…") };
        add.Click += async (_, _) =>
        {
            var picker = new KilnFolderPicker { FileTypeFilter = { "*" } };
            var pick = await picker.PickSingleFolderAsync();
            // A cancelled picker leaves the settings and the list as they were.
            if (pick == null) return;
            // The picked path is added to the extra folders once, then also becomes the current
            // folder.
            LauncherSettings.Shared.ExtraFolders =
                LauncherSettings.Shared.ExtraFolders.Append(pick.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            LauncherSettings.Shared.MinecraftFolder = pick.Path;
            _folder.Text = pick.Path;
            Reload();
            Watch();
        };
        menu.Items.Add(add);
        // The menu opens anchored to the folder path label.
        menu.ShowAt(_folder);
    }
}
