using Kiln.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App.Pages;

/// <summary>
/// Searches Modrinth or CurseForge for one kind of project, filtered by the game version and
/// loader of the target instance, and downloads a chosen version into that instance's folder for
/// the kind. A modpack instead goes through the modpack install, as a new instance.
/// </summary>
public sealed class ResourceSearchPage : UserControl
{
    private readonly Modrinth.ProjectType _type;
    private readonly TextBox _query = new() { PlaceholderText = T("搜索名称或中文名", "Search by name") };
    private readonly ComboBox _source = new();
    private readonly ComboBox _target = new();
    private readonly List<McInstance> _instances;
    private readonly TextBlock _status = Ui.Text("", 11.5);
    private readonly StackPanel _results = new() { Spacing = 8 };
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private int _offset;
    private int _generation;
    private bool _alive;

    private static string T(string zh, string en) => Localization.T(zh, en);

    /// <param name="search">Whether the page searches as soon as it is shown; a layout check builds it without going online.</param>
    public ResourceSearchPage(Modrinth.ProjectType type, bool search = true)
    {
        _type = type;
        _source.Items.Add("Modrinth");
        _source.Items.Add("CurseForge");
        _source.SelectedIndex = 0;
        _instances = InstanceScanner.Scan(LauncherSettings.Shared.MinecraftFolder).Where(i => i.Error is null).ToList();
        foreach (var instance in _instances) _target.Items.Add(instance.Name);
        // The instance the user last picked (or came from, through its "Download …" button) is
        // the target; otherwise the first one.
        if (_instances.Count > 0) _target.SelectedIndex = Math.Max(0, _instances.FindIndex(i => i.Name == LauncherSettings.Shared.SelectedInstance));
        _target.MinWidth = 0;
        _target.Height = 28;
        _target.HorizontalAlignment = HorizontalAlignment.Stretch;
        _target.PlaceholderText = T("没有版本", "No instance");

        // The search box comes first and the target instance last, so both line up with the
        // results' edges. A modpack installs as a new instance and has no target.
        var toolbar = new Grid { Name = "ResourceSearchToolbar", ColumnSpacing = 10 };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        toolbar.Children.Add(Ui.SearchField(_query));
        var source = Ui.Segmented(_source, null);
        Grid.SetColumn(source, 1);
        toolbar.Children.Add(source);
        if (type != Modrinth.ProjectType.Modpack)
        {
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            Grid.SetColumn(_target, 2);
            toolbar.Children.Add(_target);
        }

        _status.Foreground = Ui.Brush("KilnTextSecondary");
        Grid.SetRow(_status, 1);
        var viewport = new ScrollViewer
        {
            Name = "ResourceResultsViewport",
            Content = _results,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetRow(viewport, 2);
        var root = new Grid { RowSpacing = 10 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(toolbar);
        root.Children.Add(_status);
        root.Children.Add(viewport);

        // Typing searches once the box has been quiet for a moment; the other choices search at
        // once.
        _query.TextChanged += (_, _) => { _debounce.Stop(); _debounce.Start(); };
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await Search(false); };
        _source.SelectionChanged += async (_, _) => await Search(false);
        _target.SelectionChanged += async (_, _) => await Search(false);
        Loaded += async (_, _) =>
        {
            _alive = true;
            if (search) await Search(false);
        };
        Unloaded += (_, _) => { _alive = false; _generation++; _debounce.Stop(); };
        Content = root;
    }

    private McInstance? Target => _target.SelectedIndex >= 0 && _target.SelectedIndex < _instances.Count ? _instances[_target.SelectedIndex] : null;

    private bool CurseForgeSource => _source.SelectedIndex == 1;

    /// <summary>
    /// The filters for the target: a modpack brings its own game, and only mods (and modpacks)
    /// are filtered by loader. OptiFine and LiteLoader aren't catalog loaders.
    /// </summary>
    private (string? Game, string? Loader) Filters()
    {
        if (_type == Modrinth.ProjectType.Modpack || Target is not { } target) return (null, null);
        var loader = _type == Modrinth.ProjectType.Mod ? target.Loaders.FirstOrDefault(l => l is "Fabric" or "Quilt" or "Forge" or "NeoForge") : null;
        return (target.VanillaVersion, loader);
    }

    private async Task Search(bool more)
    {
        // A newer search, or leaving the page, makes this one drop its results.
        var generation = ++_generation;
        if (!more) { _offset = 0; _results.Children.Clear(); }
        _status.Text = T("正在搜索…", "Searching…");
        try
        {
            var (game, loader) = Filters();
            var query = _query.Text.Trim();
            var found = CurseForgeSource
                ? await CurseForge.Search(query, _type, game, loader, _offset)
                : await Modrinth.Search(query, _type, game, loader, _offset);
            // Modrinth doesn't know Chinese names: mods whose Chinese name or alias matches are
            // looked up by slug and put first.
            if (!more && !CurseForgeSource && _type == Modrinth.ProjectType.Mod && ModNames.Shared.Search(query).Take(60).ToList() is { Count: > 0 } slugs)
            {
                var named = await Modrinth.Projects(slugs, game, loader);
                found = named.Concat(found.Where(p => named.All(n => n.Id != p.Id))).ToList();
            }
            if (!_alive || generation != _generation) return;
            // Both catalogs page by 30, whatever a page held after skipping bad entries.
            _offset += 30;
            if (_results.Children.LastOrDefault() is Button { Tag: "more" } old) _results.Children.Remove(old);
            foreach (var project in found) _results.Children.Add(Row(project));
            if (found.Count > 0)
            {
                var moreButton = Ui.Button(T("加载更多", "Load more"), async (_, _) => await Search(true));
                moreButton.Tag = "more";
                moreButton.HorizontalAlignment = HorizontalAlignment.Center;
                _results.Children.Add(moreButton);
            }
            _status.Text = _results.Children.Count == 0 ? T("没有找到结果。", "No results.")
                : _type != Modrinth.ProjectType.Modpack && Target is null ? T("先安装一个游戏版本，才能下载到其中。", "Install a game version first to download into it.")
                : game is null ? "" : T($"适用于 {game}{(loader is null ? "" : " · " + loader)}", $"For {game}{(loader is null ? "" : " · " + loader)}");
        }
        catch (Exception error)
        {
            if (_alive && generation == _generation) _status.Text = error.Friendly();
        }
    }

    private FrameworkElement Row(Modrinth.Project project)
    {
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 10, 12, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = new Image { Width = 48, Height = 48, VerticalAlignment = VerticalAlignment.Top };
        if (project.IconUrl is { } url && Uri.TryCreate(url, UriKind.Absolute, out _)) RemoteImages.Set(icon, url);
        row.Children.Add(icon);

        var title = project.TitleText;
        if (project.SourceKind == Modrinth.Source.Modrinth && ModNames.Shared.Chinese(project.Slug) is { } chinese) title += $"（{chinese}）";
        var heading = Ui.Text(title, 13.5, FontWeights.SemiBold);
        heading.TextWrapping = TextWrapping.NoWrap;
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        var summary = Ui.Text(project.Description, 12);
        summary.MaxLines = 2;
        summary.TextTrimming = TextTrimming.CharacterEllipsis;
        summary.Foreground = Ui.Brush("KilnTextSecondary");
        var meta = Ui.Text(string.Join(" · ", new[] { T($"{Count(project.Downloads)} 次下载", $"{Count(project.Downloads)} downloads") }.Concat(project.Categories.Take(3))), 11);
        meta.Foreground = Ui.Brush("KilnTextSecondary");
        meta.TextWrapping = TextWrapping.NoWrap;
        meta.TextTrimming = TextTrimming.CharacterEllipsis;
        var text = Ui.Col(heading, summary, meta);
        text.Spacing = 3;
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var versions = new StackPanel { Spacing = 0, Visibility = Visibility.Collapsed };
        var toggle = Ui.Button(T("版本", "Versions"), async (_, _) =>
        {
            versions.Visibility = versions.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (versions.Visibility == Visibility.Visible && versions.Children.Count == 0) await ShowVersions(project, versions);
        });
        toggle.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(toggle, 2);
        row.Children.Add(toggle);

        return new Border
        {
            Background = Ui.Brush("KilnPanel"),
            BorderBrush = Ui.Brush("KilnStroke"),
            BorderThickness = new Thickness(1),
            Child = Ui.Col(row, versions)
        };
    }

    private async Task ShowVersions(Modrinth.Project project, StackPanel panel)
    {
        var loading = Ui.Text(T("正在获取版本…", "Loading versions…"), 12);
        loading.Margin = new Thickness(12, 0, 12, 10);
        panel.Children.Add(loading);
        try
        {
            var (game, loader) = Filters();
            var list = project.SourceKind == Modrinth.Source.CurseForge
                ? await CurseForge.Files(project, game, loader)
                : await Modrinth.Versions(project.Id, game, loader);
            panel.Children.Clear();
            // Both catalogs list the newest first; the first dozen cover what anyone picks.
            foreach (var v in list.Take(12))
            {
                var label = Ui.Col(Ui.Text(v.Name.Length > 0 ? v.Name : v.Number, 12.5, FontWeights.Medium),
                    Ui.Text(string.Join(" · ", new[] { string.Join(", ", v.GameVersions.Take(4)), string.Join(", ", v.Loaders), v.Published.ToLocalTime().ToString("yyyy-MM-dd") }.Where(s => s.Length > 0)), 11));
                label.Spacing = 1;
                ((TextBlock)label.Children[1]).Foreground = Ui.Brush("KilnTextSecondary");
                var install = Ui.Button(_type == Modrinth.ProjectType.Modpack ? T("安装", "Install") : T("下载", "Download"), async (_, _) => await Install(project, v));
                panel.Children.Add(new Border { BorderBrush = Ui.Brush("KilnStroke"), BorderThickness = new Thickness(0, 1, 0, 0), Child = Ui.RecordRow(label, install) });
            }
            if (panel.Children.Count == 0)
                panel.Children.Add(new Border { Padding = new Thickness(12, 0, 12, 10), Child = Ui.Text(T("没有适用于此版本的文件。", "No files for this game version and loader."), 12) });
        }
        catch (Exception error)
        {
            panel.Children.Clear();
            panel.Children.Add(new Border { Padding = new Thickness(12, 0, 12, 10), Child = Ui.Text(error.Friendly(), 12) });
        }
    }

    private async Task Install(Modrinth.Project project, Modrinth.Version v)
    {
        // CurseForge withholds the link of files whose authors forbid other launchers; the file
        // page is where the user can still get it.
        if (v.Blocked)
        {
            if (project.PageUrl is { } page) await global::Windows.System.Launcher.LaunchUriAsync(new Uri($"{page}/files/{v.Id}"));
            return;
        }
        string destination;
        if (_type == Modrinth.ProjectType.Modpack) destination = Path.Combine(Paths.Cache, "modpacks", v.FileName);
        else if (Target is { } target) destination = Path.Combine(target.GameDir, _type.Folder(), v.FileName);
        else { _status.Text = T("先安装一个游戏版本，才能下载到其中。", "Install a game version first to download into it."); return; }

        var job = MainWindow.NewJob(T($"下载 {project.TitleText}", $"Download {project.TitleText}"));
        try
        {
            await Download(v, destination, job);
            job.State = Job.JobState.Success;
            if (_type != Modrinth.ProjectType.Modpack) _status.Text = T($"已下载 {v.FileName} 到 {Target!.Name}", $"Downloaded {v.FileName} to {Target!.Name}");
        }
        catch (OperationCanceledException) { job.State = Job.JobState.Cancelled; return; }
        catch (Exception error)
        {
            job.Fail(error.Friendly());
            _status.Text = error.Friendly();
            return;
        }
        if (_type == Modrinth.ProjectType.Modpack) await ImportPage.InstallModpack(XamlRoot, destination);
    }

    /// <summary>Downloads one catalog file to <paramref name="destination"/>, verified by its SHA-1 when the catalog gives one.</summary>
    public static async Task Download(Modrinth.Version v, string destination, Job job)
    {
        var item = new DownloadItem(v.FileUrl, destination, v.Sha1, v.Size);
        // Files on CurseForge's CDN have a mirror to fall back on.
        if (v.SourceKind == Modrinth.Source.CurseForge) item.Urls = CurseForge.DownloadUrls(v);
        await Downloader.Run([item], job);
    }

    private static string Count(long n) => n >= 1_000_000 ? $"{n / 1e6:0.#}M" : n >= 1_000 ? $"{n / 1e3:0.#}K" : n.ToString();
}
