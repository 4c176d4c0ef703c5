/*
 * Shows the jar files in a game instance's mods folder as a searchable, filterable list and lets
 * the user add, enable, disable, recycle and update them. When the control loads, it starts a file
 * watcher and calls Reload. Watcher events are moved to the UI thread and restart a debounce
 * timer, which calls Reload once the folder has gone quiet. Reload rescans the folder, identifies
 * the mods through ModIndex and, if asked, looks for updates. It then calls Render, which rebuilds
 * every row from the cached _files, _entries and _updates. A shared revision counter lets a reload
 * that was overtaken, or that finishes after unload, drop its results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Kiln.App.Pages;

public sealed class ModManager : UserControl
{
    private readonly McInstance _instance;
    private readonly TextBox _search;
    private readonly ComboBox _filter;
    private readonly TextBlock _status;
    private readonly StackPanel _rows;
    /// <summary>
    /// Identification results, keyed by full file path without regard to case so that Render can
    /// look them up with the paths held in _files.
    /// </summary>
    private readonly Dictionary<string, ModIndex.Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by each update's File path; it is refilled only when a Reload(true) completes, so a
    /// plain reload keeps the last update results.
    /// </summary>
    private readonly Dictionary<string, ModIndex.Update> _updates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each watcher event restarts this timer, so a burst of events ends in one reload 450 ms after
    /// the last event.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private FileSystemWatcher? _watcher;
    private List<string> _files = [];
    /// <summary>
    /// Generation counter: each Reload and each unload bumps it, and an awaited reload whose
    /// captured value no longer matches discards its results.
    /// </summary>
    private int _revision;
    private bool _active;
    /// <summary>
    /// Blocks a second ApplyUpdates from starting while one is still running.
    /// </summary>
    private bool _updating;

    private string DirectoryPath => Path.Combine(_instance.GameDir, "mods");
    private static string T(string zh, string en) => Localization.T(zh, en);

    public ModManager(McInstance instance)
    {
        _instance = instance;
        _search = new TextBox { PlaceholderText = Localization.T("搜索名称、中文名或文件名", "Search name, Chinese name or filename"), Width = 260 };
        _filter = new ComboBox { Width = 140 };
        // Render tests SelectedIndex 1, 2 and 3 against this order, so reordering these items
        // changes what each filter does.
        foreach (string item in new[] { T("全部", "All"), T("已启用", "Enabled"), T("已禁用", "Disabled"), T("可更新", "Updates") }) _filter.Items.Add(item);
        _filter.SelectedIndex = 0;
        _status = Ui.Text("", 11.5);
        _rows = new StackPanel { Spacing = 0 };

        var root = new Grid { RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var toolbar = new Grid { RowSpacing = 8 };
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var filters = new Grid { Name = "ModFilters", ColumnSpacing = 10 };
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        var searchField = Ui.SearchField(_search);
        searchField.Name = "ModSearchField";
        searchField.HorizontalAlignment = HorizontalAlignment.Stretch;
        filters.Children.Add(searchField);
        // Clearing the fixed width lets the box fill its 140-pixel grid column.
        _filter.Width = double.NaN;
        _filter.MinWidth = 0;
        _filter.HorizontalAlignment = HorizontalAlignment.Stretch;
        _filter.Height = 28;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(_filter, 1);
        filters.Children.Add(_filter);
        toolbar.Children.Add(filters);
        Button[] actions =
        {
            Ui.Button(T("添加…", "Add…"), async (_, _) => await AddFiles()),
            Ui.Button(T("下载 Mod", "Download mods"), (_, _) => { LauncherSettings.Shared.SelectedInstance = _instance.Name; MainWindow.Current.NavigateTo("mods"); }),
            Ui.Button(T("检查更新", "Check updates"), async (_, _) => await Reload(true)),
            Ui.Button(T("全部更新", "Update all"), async (_, _) => await ApplyUpdates([.. _updates.Values])),
            Ui.Button(T("打开文件夹", "Open folder"), async (_, _) =>
            {
                // Makes sure the folder exists before it is opened, which matters for an instance
                // that has no mods yet.
                Directory.CreateDirectory(DirectoryPath);
                _ = await Windows.System.Launcher.LaunchFolderPathAsync(DirectoryPath);
            })
        };
        var actionRow = new Grid { Name = "ModActions", ColumnSpacing = 8 };
        for (int i = 0; i < actions.Length; i++)
        {
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Button action = actions[i];
            // The plain string label is swapped for a TextBlock that trims with an ellipsis, and
            // the full label is kept as the tooltip for when the text is cut off.
            string label = action.Content?.ToString() ?? "";
            action.Content = new TextBlock
            {
                Text = label,
                FontSize = 12.5,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            action.MinWidth = 0;
            action.Height = 28;
            action.HorizontalAlignment = HorizontalAlignment.Stretch;
            action.HorizontalContentAlignment = HorizontalAlignment.Center;
            ToolTipService.SetToolTip(action, label);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(action, i);
            actionRow.Children.Add(action);
        }
        Microsoft.UI.Xaml.Controls.Grid.SetRow(actionRow, 1);
        toolbar.Children.Add(actionRow);
        root.Children.Add(toolbar);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(_status, 1);
        root.Children.Add(_status);
        var list = new ScrollViewer { Content = _rows, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var panel = new Border { Name = "ModList", Background = Ui.Brush("KilnPanel"), BorderBrush = Ui.Brush("KilnStroke"), BorderThickness = new Thickness(1), Child = list };
        Microsoft.UI.Xaml.Controls.Grid.SetRow(panel, 2);
        root.Children.Add(panel);

        // Search and filter changes only re-render from cached state and never rescan the disk.
        _search.TextChanged += (_, _) => Render();
        _filter.SelectionChanged += (_, _) => Render();
        // The timer is stopped first so that each burst of events produces a single reload.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await Reload(false); };
        // The watcher is created on every load and disposed on unload, so the control can be
        // loaded again after being removed.
        Loaded += async (_, _) =>
        {
            _active = true;
            Directory.CreateDirectory(DirectoryPath);
            _watcher = new FileSystemWatcher(DirectoryPath)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _watcher.Created += Changed;
            _watcher.Deleted += Changed;
            _watcher.Renamed += Changed;
            _watcher.Changed += Changed;
            await Reload(false);
        };
        Unloaded += (_, _) =>
        {
            _active = false;
            // Bumping the revision makes any reload still awaiting ModIndex drop its results.
            _revision++;
            _debounce.Stop();
            _watcher?.Dispose();
            _watcher = null;
        };
        Content = root;
    }

    /// <summary>
    /// Watcher events are raised on the watcher's own threads, so the handler is queued onto the UI
    /// thread, where the timer and _active are touched; for example, a copy that raises Created and
    /// then several Changed events within 450 ms leads to one reload.
    /// </summary>
    private void Changed(object sender, FileSystemEventArgs args) => DispatcherQueue.TryEnqueue(() =>
    {
        if (!_active) return;
        _debounce.Stop();
        _debounce.Start();
    });

    private async Task Reload(bool check)
    {
        // Captures this call's generation so that later checks can tell whether a newer reload or
        // an unload has happened.
        int revision = ++_revision;
        try
        {
            // Keeps only .jar and .jar.disabled files, sorted by file name without regard to case;
            // a missing folder gives an empty list.
            _files = Directory.Exists(DirectoryPath)
                ? Directory.GetFiles(DirectoryPath).Where(f => f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase)).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList()
                : [];
            // Renders straight away so the file list shows, using the previous identification
            // data, while identification is still running.
            Render();
            _status.Text = T("正在识别 Mod…", "Identifying mods…");
            var identified = await ModIndex.Identify(_files);
            // A stale result is abandoned here, before it can overwrite the state written by a
            // newer reload.
            if (!_active || revision != _revision) return;
            _entries.Clear();
            foreach (var item in identified) _entries[item.Key] = item.Value;
            if (check)
            {
                _status.Text = T("正在检查更新…", "Checking for updates…");
                // Only the instance's first loader is passed; FirstOrDefault gives the type's
                // default when the instance has none.
                var updates = await ModIndex.Updates(identified.Values.ToList(), _instance.VanillaVersion, _instance.Loaders.FirstOrDefault());
                if (!_active || revision != _revision) return;
                _updates.Clear();
                foreach (var update in updates) _updates[update.File] = update;
            }
            // Only entries with a Project count as identified; for example, 12 files with 9
            // matched and 2 updates show "12 mods · 9 identified · 2 updates".
            _status.Text = T($"{_files.Count} 个 Mod · {_entries.Values.Count(e => e.Project is not null)} 个已识别 · {_updates.Count} 个可更新", $"{_files.Count} mods · {_entries.Values.Count(e => e.Project is not null)} identified · {_updates.Count} updates");
            Render();
        }
        catch (Exception error)
        {
            // Errors are shown only for the current reload, so an overtaken reload cannot replace
            // newer status text.
            if (_active && revision == _revision) _status.Text = error.Friendly();
        }
    }

    private void Render()
    {
        // Every call discards and rebuilds all rows, which means closures below always capture the
        // current file path.
        _rows.Children.Clear();
        string query = _search.Text.Trim();
        foreach (var file in _files)
        {
            // A mod's enabled state comes only from the ".disabled" suffix on its file name.
            bool disabled = file.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
            if (_filter.SelectedIndex == 1 && disabled) continue;
            if (_filter.SelectedIndex == 2 && !disabled) continue;
            // The Updates filter depends on _updates, which stays empty until an update check has
            // finished.
            if (_filter.SelectedIndex == 3 && !_updates.ContainsKey(file)) continue;
            var entry = _entries.GetValueOrDefault(file);
            var project = entry?.Project;
            var local = LocalInfo(file);
            string title = project?.TitleText ?? local.Name;
            var chinese = project is null ? null : ModNames.Shared.Chinese(project.Slug);
            if (chinese is not null) title += $"（{chinese}）";
            // A row is kept if the query appears in the title plus file name, or if the ModNames
            // search returns this project's slug; an empty or blank query keeps every row.
            if (query.Length > 0 && !(title + " " + Path.GetFileName(file)).Contains(query, StringComparison.OrdinalIgnoreCase) && (project is null || !ModNames.Shared.Search(query).Contains(project.Slug))) continue;

            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(10, 9, 10, 9) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = new Image { Width = 30, Height = 30 };
            string? iconUrl = project?.IconUrl;
            // A valid absolute remote icon URL is preferred; otherwise icon.png is read from the
            // jar, and SetIcon runs without being awaited.
            if (iconUrl is not null && Uri.TryCreate(iconUrl, UriKind.Absolute, out _)) RemoteImages.Set(icon, iconUrl);
            else { var bytes = Zip.Read(file, "icon.png"); if (bytes is not null) _ = SetIcon(icon, bytes); }
            row.Children.Add(icon);
            var text = Ui.Text(title, 13, Microsoft.UI.Text.FontWeights.SemiBold);
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.TextWrapping = TextWrapping.NoWrap;
            // The version comes from the identified entry when there is one, and otherwise from
            // the jar's own metadata via LocalInfo.
            var subtitle = Ui.Text($"{entry?.Version?.Number ?? local.Version} · {project?.SourceKind.ToString() ?? T("本地文件", "Local file")}{(disabled ? T(" · 已禁用", " · Disabled") : "")}", 11.5);
            subtitle.Foreground = Ui.Brush("KilnTextSecondary");
            var textStack = Ui.Col(text, subtitle);
            textStack.Spacing = 2;
            ToolTipService.SetToolTip(textStack, Path.GetFileName(file));
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(textStack, 1);
            row.Children.Add(textStack);
            var actions = Ui.Row();
            actions.Spacing = 6;
            // The per-row update button applies just this one update, sharing the _updating guard
            // with "Update all".
            if (_updates.TryGetValue(file, out var update)) actions.Children.Add(Ui.Button("↑ " + update.Latest.Number, async (_, _) => await ApplyUpdates([update])));
            actions.Children.Add(Ui.Button(disabled ? T("启用", "Enable") : T("禁用", "Disable"), async (_, _) =>
            {
                try
                {
                    // Toggling strips or appends the ".disabled" suffix, for example turning
                    // "a.jar.disabled" into "a.jar"; the watcher also sees the rename and
                    // schedules a second, debounced reload.
                    File.Move(file, disabled ? file[..^".disabled".Length] : file + ".disabled");
                    await Reload(false);
                }
                catch (Exception error) { await Ui.ShowError(XamlRoot, error); }
            }));
            var menu = new Button { Content = "···" };
            var flyout = new MenuFlyout();
            var copy = new MenuFlyoutItem { Text = T("复制文件名", "Copy filename") };
            copy.Click += (_, _) =>
            {
                var data = new DataPackage();
                data.SetText(Path.GetFileName(file));
                Clipboard.SetContent(data);
            };
            flyout.Items.Add(copy);
            string? page = project?.PageUrl;
            // The project page item is offered only when the identified project has a page URL.
            if (page is not null)
            {
                var open = new MenuFlyoutItem { Text = T("查看项目页面", "Project page") };
                open.Click += async (_, _) => await Windows.System.Launcher.LaunchUriAsync(new Uri(page));
                flyout.Items.Add(open);
            }
            var remove = new MenuFlyoutItem { Text = T("移到回收站", "Move to Recycle Bin") };
            remove.Click += async (_, _) =>
            {
                try
                {
                    Recycle.Delete(file);
                    await Reload(false);
                }
                catch (Exception error) { await Ui.ShowError(XamlRoot, error); }
            };
            flyout.Items.Add(remove);
            menu.Flyout = flyout;
            actions.Children.Add(menu);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(actions, 2);
            row.Children.Add(actions);
            _rows.Children.Add(new Border { BorderBrush = Ui.Brush("KilnStroke"), BorderThickness = new Thickness(0, 0, 0, 1), Child = row, Opacity = disabled ? 0.55 : 1 });
        }
        // The placeholder tells apart an empty folder and a folder where the filter or search
        // hides every mod.
        if (_rows.Children.Count == 0) _rows.Children.Add(Ui.Text(_files.Count == 0 ? T("还没有 Mod。下载 Mod 或拖入 .jar 文件。", "No mods yet. Download mods or add .jar files.") : T("没有匹配的 Mod。", "No matching mods."), 13));
    }

    /// <summary>
    /// Any decode failure is swallowed, so the image simply stays blank.
    /// </summary>
    private static async Task SetIcon(Image image, byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
            image.Source = bitmap;
        }
        catch { }
    }

    /// <summary>
    /// Reads fabric.mod.json first, then quilt.mod.json. The name falls back from name to id to the
    /// file name. Missing metadata or a parse error gives the file name with an empty version.
    /// </summary>
    private static (string Name, string Version) LocalInfo(string file)
    {
        try
        {
            if (Zip.Read(file, "fabric.mod.json") is { } data)
            {
                var json = Json.Parse(data);
                return (json["name"].String ?? json["id"].String ?? Path.GetFileName(file), json["version"].String ?? "");
            }
            if (Zip.Read(file, "quilt.mod.json") is { } quilt)
            {
                var json = Json.Parse(quilt);
                var loader = json["quilt_loader"];
                return (loader["metadata"]["name"].String ?? loader["id"].String ?? Path.GetFileName(file), loader["version"].String ?? "");
            }
        }
        catch { }
        return (Path.GetFileName(file), "");
    }

    private async Task AddFiles()
    {
        var picker = new KilnFileOpenPicker { FileTypeFilter = { ".jar" } };
        var files = await picker.PickMultipleFilesAsync();
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // Overwrite is true, so a picked file with the same name replaces the existing jar.
            foreach (var item in files) File.Copy(item.Path, Path.Combine(DirectoryPath, item.Name), true);
            await Reload(false);
        }
        catch (Exception error) { await Ui.ShowError(XamlRoot, error); }
    }

    /// <summary>
    /// Runs each update under one UI job. Cancellation is checked before each update, so it takes
    /// effect between files. On success Reload(true) checks again, so applied updates drop out of
    /// the list. Failures go to the job and the status line, and the guard flag is always cleared.
    /// </summary>
    private async Task ApplyUpdates(IEnumerable<ModIndex.Update> updates)
    {
        if (_updating) return;
        _updating = true;
        var job = MainWindow.NewJob(T("更新 Mod", "Update mods"), false);
        try
        {
            // ToArray fixes the list before any await, so later changes to _updates cannot affect
            // this loop.
            foreach (var update in updates.ToArray())
            {
                job.Token.ThrowIfCancellationRequested();
                await ModIndex.Apply(update, job);
            }
            job.State = Job.JobState.Success;
            await Reload(true);
        }
        catch (OperationCanceledException) { job.State = Job.JobState.Cancelled; }
        catch (Exception error)
        {
            job.Fail(error.Friendly());
            _status.Text = error.Friendly();
        }
        finally { _updating = false; }
    }
}
