/*
 * Lets the user pick launcher instances to import into a new instance. Candidates come from three
 * places: a background discovery run when the control loads (skipped if the constructor got a
 * preview list), the file picker, and drag and drop. Each candidate lands in _candidates, matched
 * case-insensitively by Id, and the ticked ids go in _selected. Render rebuilds every row from
 * those two collections and raises Changed, and the host then reads Selected. Stop should end the
 * control's life: it sets a flag that makes pending async work drop its results, and it releases
 * temporary files for every candidate the host does not keep.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;
using Kiln.Core;

namespace Kiln.App.Pages;

/// <summary>The launcher instances found on this PC, plus an option to pick an arbitrary folder or archive. The chosen instances' mods, worlds and settings are copied into the new instance.</summary>
internal sealed class LauncherImportForm : UserControl
{
    private readonly List<LauncherImport.Candidate> _candidates = [];
    /// <summary>
    /// Holds candidate ids, compared case-insensitively like every other Id check here. It may hold
    /// ids of unsupported candidates, so Selected filters them out again.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the ContentDir values that existing instances record as their import source, so Render
    /// can mark rows that were already imported.
    /// </summary>
    private readonly HashSet<string> _imported;
    private readonly StackPanel _list = new() { Spacing = 0 };
    private readonly TextBlock _status = Ui.Text("");
    private readonly Func<Task<IReadOnlyList<LauncherImport.Candidate>>> _discover;
    /// <summary>
    /// Set once discovery has begun or a preview was supplied, so the Loaded handler runs discovery
    /// at most once even if Loaded fires again.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Once Stop sets this, late results from discovery, the picker or drops are discarded instead
    /// of rendered.
    /// </summary>
    private bool _stopped;

    public Button ChooseButton { get; }
    public IReadOnlyList<LauncherImport.Candidate> Selected =>
        [.. _candidates.Where(c => _selected.Contains(c.Id) && c.Unsupported is null)];
    public event Action? Changed;
    /// <summary>An archive turned out not to be a launcher export but a whole modpack; the host switches to the modpack page.</summary>
    public event Action<string>? ModpackRequested;

    private static string T(string zh, string en) => Localization.T(zh, en);

    public LauncherImportForm(IReadOnlyList<LauncherImport.Candidate>? preview = null, IEnumerable<string>? imported = null,
        Func<Task<IReadOnlyList<LauncherImport.Candidate>>>? discover = null)
    {
        // With no list passed in, scans the current Minecraft folder and keeps each instance's
        // non-null ImportedFrom value.
        _imported = new(imported ?? InstanceScanner.Scan(LauncherSettings.Shared.MinecraftFolder).Select(i => i.Setup.ImportedFrom).OfType<string>(),
            StringComparer.OrdinalIgnoreCase);
        // By default, discovery runs on a worker thread so the UI thread is not blocked while the
        // PC is searched.
        _discover = discover ?? (() => Task.Run(LauncherImport.Discover));
        var intro = Ui.Text(T(
            "支持 Prism Launcher、MultiMC、PolyMC、CurseForge App，以及官方启动器中使用独立游戏目录的配置。Kiln 会重新安装同样的游戏与加载器，再复制 Mod、存档、资源包与设置；原来的文件不会改动。",
            "Supports Prism Launcher, MultiMC, PolyMC, CurseForge and official launcher profiles with their own game directory. Kiln installs the same game and loader, then copies mods, worlds, resource packs and settings. The original files aren't touched."));
        intro.Foreground = Ui.Brush("KilnTextSecondary");
        _status.Foreground = Ui.Brush("KilnTextSecondary");
        var scroller = new ScrollViewer { Content = _list, MinHeight = 120, MaxHeight = 320, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var box = new Border { BorderBrush = Ui.Brush("KilnStroke"), BorderThickness = new(1), Background = Ui.Brush("KilnPanelSecondary"), Child = scroller };
        var layout = Ui.Col(intro, _status, box);
        layout.Spacing = 14;
        Content = layout;

        ChooseButton = Ui.Button(T("选择文件夹或压缩包…", "Choose folder or archive…"), async (_, _) =>
        {
            // Takes only the first picked path, or returns null if the picker was cancelled.
            var path = (await KilnFileBrowser.Pick(false, false, false, [".zip", ".mrpack"], "", true, null)).FirstOrDefault();
            if (path is not null) await AddPath(path);
        });
        AllowDrop = true;
        // Offers a copy only when the drag carries files or folders, so the drop target ignores
        // text and other data.
        DragOver += (_, e) => { if (e.DataView.Contains(StandardDataFormats.StorageItems)) e.AcceptedOperation = DataPackageOperation.Copy; };
        Drop += async (_, e) =>
        {
            try
            {
                foreach (var item in await e.DataView.GetStorageItemsAsync())
                {
                    await AddPath(item.Path);
                    // Stops handling further dropped items once the control is stopped, so no more
                    // inspections or temporary extractions begin.
                    if (_stopped) break;
                }
            }
            catch (Exception ex) { _status.Text = ex.Friendly(); _status.Visibility = Visibility.Visible; }
        };

        if (preview is not null)
        {
            _candidates.AddRange(preview);
            _started = true;
            // Pre-ticks only the first supported preview candidate. If every candidate is
            // unsupported, nothing starts ticked.
            if (preview.FirstOrDefault(c => c.Unsupported is null) is { } first) _selected.Add(first.Id);
            Render();
        }
        // Discovery is deferred until the control is loaded. When a preview was given, _started is
        // already true and this does nothing.
        Loaded += async (_, _) => await Discover();
    }

    private async Task Discover()
    {
        if (_started || _stopped) return;
        _started = true;
        _status.Text = T("正在查找……", "Looking…");
        try
        {
            var found = await _discover();
            if (_stopped) return;
            foreach (var candidate in found)
                if (!_candidates.Any(c => string.Equals(c.Id, candidate.Id, StringComparison.OrdinalIgnoreCase))) _candidates.Add(candidate);
            // An empty status makes Render collapse the status line.
            _status.Text = "";
            Render();
        }
        catch (Exception ex) { if (!_stopped) { _status.Text = ex.Friendly(); _status.Visibility = Visibility.Visible; } }
    }

    private async Task AddPath(string path)
    {
        try
        {
            LauncherImport.Candidate candidate;
            // A folder must be recognised by Inspect. If it returns null, the thrown error ends up
            // in the status line through the catch below.
            if (Directory.Exists(path))
                candidate = await Task.Run(() => LauncherImport.Inspect(path)) is { } found ? found : throw new LauncherException(T("这个文件夹不是支持的启动器实例。", "This folder isn't a supported launcher instance."));
            else if (await Task.Run(() => LauncherImport.IsInstanceArchive(path)))
                candidate = await Task.Run(() => LauncherImport.InspectArchive(path));
            else
            {
                // Not an export: a shared modpack. Hand it to the dedicated page rather than making this page grow a second mode.
                await Task.Run(() => Modpack.Inspect(path));
                ModpackRequested?.Invoke(path);
                return;
            }
            // Inspecting may have produced temporary files, for example from an archive. When
            // stopped, these are released at once because no later Stop call will see this
            // candidate.
            if (_stopped) { await Task.Run(() => LauncherImport.ReleaseTemporary(candidate)); return; }
            // A new candidate goes to the top so the user sees it. A duplicate id leaves the
            // existing entry in place but still ticks it below.
            if (!_candidates.Any(c => string.Equals(c.Id, candidate.Id, StringComparison.OrdinalIgnoreCase))) _candidates.Insert(0, candidate);
            if (candidate.Unsupported is null) _selected.Add(candidate.Id);
            // Shows the reason an unsupported candidate can't be imported, or clears an earlier
            // message.
            _status.Text = candidate.Unsupported ?? "";
            Render();
        }
        catch (Exception ex) { if (!_stopped) { _status.Text = ex.Friendly(); _status.Visibility = Visibility.Visible; } }
    }

    private void Render()
    {
        _list.Children.Clear();
        // Visibility follows the text, so callers only set _status.Text before they render.
        _status.Visibility = _status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var candidate in _candidates)
        {
            // CheckBox brings keyboard focus, Tab order, Space toggling, pressed and disabled states for free.
            var check = new CheckBox { IsChecked = _selected.Contains(candidate.Id), IsEnabled = candidate.Unsupported is null, Tag = candidate.Id };
            AutomationProperties.SetName(check, candidate.Name);
            check.Checked += (_, _) => { _selected.Add(candidate.Id); Changed?.Invoke(); };
            check.Unchecked += (_, _) => { _selected.Remove(candidate.Id); Changed?.Invoke(); };

            var title = Ui.Text(candidate.Name, 13, FontWeights.Medium);
            title.TextWrapping = TextWrapping.NoWrap; title.TextTrimming = TextTrimming.CharacterEllipsis;
            var nameRow = Ui.Row(title);
            nameRow.Spacing = 6;
            // The Imported tag is matched on ContentDir, not on Id.
            if (_imported.Contains(candidate.ContentDir)) nameRow.Children.Add(Ui.Text(T("已导入", "Imported"), 10.5));
            var subParts = new List<string> { candidate.Summary };
            if (candidate.ModCount > 0) subParts.Add(T($"{candidate.ModCount} 个 Mod", $"{candidate.ModCount} mods"));
            if (candidate.WorldCount > 0) subParts.Add(T($"{candidate.WorldCount} 个存档", $"{candidate.WorldCount} worlds"));
            if (candidate.Warning is not null) subParts.Add(candidate.Warning);
            // For an unsupported candidate, its reason replaces the whole summary line. Otherwise
            // the parts are joined with " · ", for example "Summary · 12 mods · 3 worlds".
            var sub = Ui.Text(candidate.Unsupported ?? string.Join(" · ", subParts), 11.5);
            sub.TextWrapping = TextWrapping.NoWrap; sub.TextTrimming = TextTrimming.CharacterEllipsis; sub.Foreground = Ui.Brush("KilnTextSecondary");
            ToolTipService.SetToolTip(sub, sub.Text);
            var text = Ui.Col(nameRow, sub);
            text.Spacing = 2; text.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(text, 1);
            var kind = Ui.Text(LauncherImport.DisplayName(candidate.Source), 10.5);
            kind.VerticalAlignment = VerticalAlignment.Center;
            kind.Foreground = Ui.Brush("KilnTextSecondary");
            Grid.SetColumn(kind, 2);
            // Opens the folder only if it still exists on disk. Otherwise the click does nothing.
            var open = Ui.Button("", async (_, _) => { if (Directory.Exists(candidate.ContentDir)) await Windows.System.Launcher.LaunchFolderPathAsync(candidate.ContentDir); });
            open.Content = new FontIcon { Glyph = "\uE8B7", FontSize = 13 };
            open.Padding = new(4);
            ToolTipService.SetToolTip(open, T("打开文件夹", "Open folder"));
            Grid.SetColumn(open, 3);

            var grid = new Grid { ColumnSpacing = 10, Height = 50, Padding = new(10, 0, 10, 0) };
            // Columns: 20 for the check box, the remaining width for the text, 112 for the
            // launcher name and 30 for the open button.
            grid.ColumnDefinitions.Add(new() { Width = new(20) });
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = new(112) });
            grid.ColumnDefinitions.Add(new() { Width = new(30) });
            grid.Children.Add(check);
            grid.Children.Add(text);
            grid.Children.Add(kind);
            grid.Children.Add(open);
            _list.Children.Add(new Border { BorderBrush = Ui.Brush("KilnStroke"), BorderThickness = new(0, 0, 0, 1), Child = grid });
        }

        if (_candidates.Count == 0)
        {
            var hint = Ui.Text(T("没有在本机找到其他启动器的版本。可以点“选择文件夹或压缩包…”手动选择。", "No instances from other launchers were found on this PC. Use Choose folder or archive to pick one."));
            hint.Margin = new(10, 16, 10, 16); hint.Foreground = Ui.Brush("KilnTextSecondary");
            _list.Children.Add(hint);
        }
        // Raised on every render so the host can re-read Selected after the list or the selection
        // changes.
        Changed?.Invoke();
    }

    /// <summary>Candidates in <paramref name="keep"/> belong to the host; every other one releases its temporary files.</summary>
    public async Task Stop(IReadOnlyList<LauncherImport.Candidate>? keep = null)
    {
        _stopped = true;
        // The ids to keep are compared case-insensitively, matching how ids are compared
        // everywhere else in this control.
        var retained = (keep ?? [])!.Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        await Task.Run(() =>
        {
            // Releases temporary files on a worker thread for every candidate the host did not
            // keep, including ones that were never ticked.
            foreach (var candidate in _candidates.Where(c => !retained.Contains(c.Id))) LauncherImport.ReleaseTemporary(candidate);
        });
    }
}
