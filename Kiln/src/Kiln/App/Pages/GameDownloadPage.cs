/*
 * Builds a two-column page where the left side lists game versions from a fetched manifest,
 * filtered by kind tab and search text, and the right side shows an install card for the chosen
 * version. Load fetches the manifest into _all and calls Filter, which rebuilds the list rows and
 * tags versions whose id matches an existing instance name. Selecting a row calls ShowInstall,
 * which builds a fresh card with loader, loader version, add-ons and name, and wires its Install
 * button to the installers. _generation and a per-card loaderRevision counter let late async
 * results be dropped once the page unloads or a newer card or loader choice takes over.
 */
using Kiln.App.DotScene;
using Kiln.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static Kiln.Core.Localization;
using static Kiln.Core.ExceptionExtensions;
using LiteLoader = Kiln.Core.LiteLoader;
using OptiFine = Kiln.Core.OptiFine;

namespace Kiln.App.Pages;

/// <summary>
/// Browse the version manifest and create an instance from a chosen version,
/// optionally with a mod loader and add-ons.
/// </summary>
public sealed class GameDownloadPage : UserControl
{
    private readonly ListView _versions = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly ComboBox _kind = new() { MinWidth = 160 };
    private readonly TextBox _search = new() { Width = 180, PlaceholderText = T("搜索", "Search") };
    private readonly StackPanel _install = new() { Spacing = 12 };
    private readonly TextBlock _status = Ui.Text("", 12);
    /// <summary>
    /// Full manifest list from the last successful Load; it stays empty until then, so Filter shows
    /// no rows and leaves the status text alone.
    /// </summary>
    private IReadOnlyList<RemoteVersion> _all = [];
    /// <summary>
    /// Filtered subset kept in the same order as _versions.Items, so a list index maps straight to
    /// a version.
    /// </summary>
    private List<RemoteVersion> _visible = [];
    /// <summary>
    /// Bumped by every ShowInstall and by Unloaded; async handlers capture it and discard their
    /// results once it has moved on.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True between Loaded and Unloaded; checked after awaits so an unloaded page is not updated.
    /// </summary>
    private bool _alive;
    private bool _installing;
    /// <summary>
    /// Id of the version whose card is shown; Filter uses it to restore the list selection.
    /// </summary>
    private string? _selectedVersion;

    private static string T(string zh, string en) => Kiln.Core.Localization.T(zh, en);

    public GameDownloadPage()
    {
        // Tab order follows the enum's declaration order, and Filter maps the selected index back
        // through the same Enum.GetValues call, so the two must stay in step.
        foreach (var k in Enum.GetValues<McVersionKind>())
            _kind.Items.Add(k.Title());
        _kind.SelectedIndex = 0;

        var top = new Grid { ColumnSpacing = 10 };
        top.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new() { Width = new GridLength(160) });
        top.Children.Add(Ui.Segmented(_kind));
        var search = Ui.SearchField(_search);
        Grid.SetColumn(search, 1);
        top.Children.Add(search);

        _versions.Padding = new(8);
        _versions.Background = Ui.Brush("KilnPanel");
        _versions.BorderBrush = Ui.Brush("KilnStroke");
        _versions.BorderThickness = new(1);
        Grid.SetRow(_versions, 1);

        var reload = Ui.Button(T("重新加载", "Reload"), async (_, _) => await Load());
        var footer = new Grid { ColumnSpacing = 10 };
        footer.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.Foreground = Ui.Brush("KilnTextSecondary");
        footer.Children.Add(_status);
        Grid.SetColumn(reload, 1);
        footer.Children.Add(reload);
        Grid.SetRow(footer, 2);

        var left = new Grid { RowSpacing = 10 };
        left.RowDefinitions.Add(new() { Height = GridLength.Auto });
        left.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        left.RowDefinitions.Add(new() { Height = GridLength.Auto });
        left.Children.Add(top);
        left.Children.Add(_versions);
        left.Children.Add(footer);

        var root = new Grid { ColumnSpacing = 16 };
        root.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        root.ColumnDefinitions.Add(new() { Width = new GridLength(320) });
        root.Children.Add(left);

        var installScroll = new ScrollViewer { Content = _install };
        Grid.SetColumn(installScroll, 1);
        root.Children.Add(installScroll);

        _kind.SelectionChanged += (_, _) => Filter();
        _search.TextChanged += (_, _) => Filter();
        // The range check skips index -1 (a cleared selection). Comparing against _selectedVersion
        // stops Filter's reselection of the same version from rebuilding the card and wiping its
        // inputs.
        _versions.SelectionChanged += async (_, _) =>
        {
            if (_versions.SelectedIndex >= 0 && _versions.SelectedIndex < _visible.Count)
            {
                var version = _visible[_versions.SelectedIndex];
                if (_selectedVersion != version.Id)
                {
                    _selectedVersion = version.Id;
                    await ShowInstall(version);
                }
            }
        };
        Loaded += async (_, _) =>
        {
            _alive = true;
            await Load();
        };
        // Bumping _generation here makes any pending loader lookup from the current card see a
        // mismatch and drop its result.
        Unloaded += (_, _) => { _alive = false; _generation++; };

        // Placeholder card shown until a version is chosen; ShowInstall clears _install and
        // replaces it.
        var placeholder = Ui.Col(
            BlockIconControl.For("Grass", 48),
            Ui.Text(T("在左侧选择一个版本", "Choose a version on the left")));
        placeholder.Spacing = 10;
        placeholder.Padding = new(0, 30, 0, 30);
        placeholder.HorizontalAlignment = HorizontalAlignment.Center;
        _install.Children.Add(Ui.Card("", placeholder));
        Content = root;
    }

    /// <summary>
    /// Fetches the manifest and refreshes the list; a failure is shown as a friendly message in the
    /// status line, but only while the page is still loaded.
    /// </summary>
    private async Task Load()
    {
        _status.Text = T("正在获取版本列表…", "Loading versions…");
        try
        {
            var manifest = await VersionManifest.Fetch();
            // The page may have unloaded during the fetch; in that case the result is discarded.
            if (!_alive)
                return;
            _all = manifest.Versions;
            _status.Text = "";
            Filter();
        }
        catch (Exception ex)
        {
            if (_alive)
                _status.Text = ex.Friendly();
        }
    }

    private void Filter()
    {
        var kinds = Enum.GetValues<McVersionKind>();
        // Clamp turns an index of -1 into the first kind, so there is always a kind to filter by.
        var kind = kinds[Math.Clamp(_kind.SelectedIndex, 0, kinds.Length - 1)];
        // Case-insensitive substring match on the trimmed search text; an empty search matches
        // every id of the selected kind.
        _visible = _all.Where(v => v.Kind == kind && v.Id.Contains(_search.Text.Trim(),
            StringComparison.OrdinalIgnoreCase)).ToList();
        _versions.Items.Clear();
        // The instance folder is rescanned on every Filter call. A version counts as installed
        // only when an instance name equals its id, ignoring case, so an instance named
        // 1.20.1-Fabric does not tag 1.20.1.
        var installed = InstanceScanner.Scan(LauncherSettings.Shared.MinecraftFolder)
            .Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var version in _visible)
        {
            var grid = new Grid { ColumnSpacing = 12, Padding = new(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(BlockIconControl.For(version.Kind.Icon(), 26));
            var date = Ui.Text(version.ReleaseTime.ToLocalTime().ToString("yyyy-MM-dd") +
                (installed.Contains(version.Id) ? T(" · 已安装", " · Installed") : ""), 11.5);
            date.Foreground = Ui.Brush("KilnTextSecondary");
            var stack = Ui.Col(
                Ui.Text(version.Id, 13, Microsoft.UI.Text.FontWeights.Medium),
                date);
            stack.Spacing = 2;
            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);
            _versions.Items.Add(grid);
        }
        // FindIndex gives -1 when the shown version was filtered out or none was chosen, which
        // clears the list selection while the card on the right stays.
        _versions.SelectedIndex = _visible.FindIndex(v => v.Id == _selectedVersion);
        // The count is written only once a manifest exists, so a load error in the status line is
        // not overwritten by "No matching versions".
        if (_all.Count > 0)
            _status.Text = _visible.Count == 0 ? T("没有匹配的版本", "No matching versions")
                : T($"{_visible.Count} 个版本", $"{_visible.Count} versions");
    }

    /// <summary>
    /// Each call builds a new card whose controls and state (optifine, lite, loaderRevision) are
    /// locals captured by its handlers. Incrementing _generation first makes older cards' pending
    /// lookups drop their results.
    /// </summary>
    private async Task ShowInstall(RemoteVersion version)
    {
        var generation = ++_generation;
        _install.Children.Clear();

        var bodyPanel = new StackPanel { Spacing = 12 };
        // Wrapping the panel in a UserControl lets the install handler disable every control in
        // the card by switching off this one host.
        var bodyHost = new UserControl { Content = bodyPanel };
        var preview = new Border { Child = BlockIconControl.For(version.Kind.Icon(), 44), Width = 44, Height = 44 };
        var subtitle = Ui.Text(version.Kind.Title(), 12);
        subtitle.Foreground = Ui.Brush("KilnTextSecondary");
        bodyPanel.Children.Add(Ui.Row(
            preview,
            Ui.Col(Ui.Text("Minecraft " + version.Id, 15, Microsoft.UI.Text.FontWeights.Bold), subtitle)));

        var loader = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Positions carry meaning: 0 vanilla, 1 Fabric, 2 Quilt, 3 Forge, 4 NeoForge. Both the
        // install handler and the loader handler test these numbers directly.
        string[] loaders = [T("原版", "Vanilla"), "Fabric", "Quilt", "Forge", "NeoForge"];
        foreach (var item in loaders)
            loader.Items.Add(item);
        loader.SelectedIndex = 0;
        var loaderVersion = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = Visibility.Collapsed
        };
        var addons = new StackPanel { Spacing = 6 };
        var fabricApi = new CheckBox { Content = T("同时安装 Fabric API", "Also install Fabric API"), IsChecked = true, Visibility = Visibility.Collapsed };
        var optiToggle = new CheckBox { Content = T("同时安装 OptiFine", "Also install OptiFine"), Visibility = Visibility.Collapsed };
        var optiVersion = new ComboBox { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Stretch };
        var liteToggle = new CheckBox { Content = T("同时安装 LiteLoader", "Also install LiteLoader"), Visibility = Visibility.Collapsed };
        addons.Children.Add(fabricApi);
        addons.Children.Add(optiToggle);
        addons.Children.Add(optiVersion);
        addons.Children.Add(liteToggle);
        var name = new TextBox { Text = version.Id };
        var error = Ui.Text("", 11.5);
        // Filled only when Forge is chosen; the install handler indexes optifine by optiVersion's
        // selection and takes the first LiteLoader entry.
        IReadOnlyList<OptiFine.Version> optifine = [];
        IReadOnlyList<LiteLoader.Version> lite = [];
        // Counts loader changes in this card; a lookup whose captured revision is no longer
        // current discards its result.
        var loaderRevision = 0;
        var installButton = Ui.Button(T("安装", "Install"), async (_, _) =>
        {
            // A single page-wide flag, so a second click, or Install on a newer card, does nothing
            // while an install runs.
            if (_installing)
                return;
            var instanceName = name.Text.Trim();
            var nameError = InstanceManager.ValidateName(instanceName, LauncherSettings.Shared.MinecraftFolder);
            if (nameError is not null)
            {
                error.Text = nameError;
                return;
            }
            // Any loader other than vanilla needs a chosen loader version; no selection yields
            // null here.
            if (loader.SelectedIndex > 0 && loaderVersion.SelectedItem as string is null)
            {
                error.Text = T("请选择加载器版本", "Choose a loader version");
                return;
            }
            var job = MainWindow.NewJob(T("安装 " + instanceName, "Install " + instanceName));
            _installing = true;
            // Disabling the list keeps the user from replacing this card while its install runs.
            _versions.IsEnabled = false;
            bodyHost.IsEnabled = false;
            try
            {
                var selectedLoader = loader.SelectedIndex;
                var loaderChoice = loaderVersion.SelectedItem?.ToString();
                // Forge and NeoForge go through ForgeInstaller. Vanilla passes a null loader to
                // Installer, and Fabric or Quilt pass a tuple of kind and version string; the
                // null-forgiving operator relies on the check above.
                if (selectedLoader is 3 or 4)
                    await ForgeInstaller.Install(selectedLoader == 3 ? ForgeKind.Forge : ForgeKind.NeoForge,
                        loaderChoice, version, instanceName, LauncherSettings.Shared.MinecraftFolder, job);
                else
                    await Installer.Install(version, instanceName,
                        selectedLoader != 0 ? (selectedLoader == 1 ? ModLoaderKind.Fabric : ModLoaderKind.Quilt, loaderChoice!) : null,
                        LauncherSettings.Shared.MinecraftFolder, job);
                // Constructed only to find the new instance's game directory for add-on downloads.
                var instance = new McInstance(LauncherSettings.Shared.MinecraftFolder, instanceName);
                if (selectedLoader == 1 && fabricApi.IsChecked == true)
                {
                    // Takes the first Modrinth result for fabric-api matching this game version
                    // and the Fabric loader. If there is none, the thrown LauncherException
                    // reaches the general catch and fails the job.
                    var api = (await Modrinth.Versions("fabric-api", version.Id, "Fabric")).FirstOrDefault()
                        ?? throw new LauncherException(T("没有兼容的 Fabric API", "No compatible Fabric API"));
                    await ResourceSearchPage.Download(api,
                        Path.Combine(instance.GameDir, "mods", api.FileName), job);
                }
                if (selectedLoader == 3)
                {
                    // optiVersion's items were added in optifine's order, so its selected index
                    // picks the matching entry.
                    if (optiToggle.IsChecked == true && optiVersion.SelectedIndex >= 0)
                        await OptiFine.Install(optifine[optiVersion.SelectedIndex],
                            Path.Combine(instance.GameDir, "mods"), job);
                    if (liteToggle.IsChecked == true && lite.Count > 0)
                        await LiteLoader.Install(lite[0], Path.Combine(instance.GameDir, "mods"), job);
                }
                // The new instance becomes the selected one only after every step succeeded.
                LauncherSettings.Shared.SelectedInstance = instanceName;
                job.State = Job.JobState.Success;
                error.Text = T("安装完成", "Installed");
            }
            catch (OperationCanceledException)
            {
                job.State = Job.JobState.Cancelled;
                error.Text = T("已取消", "Cancelled");
            }
            catch (Exception ex)
            {
                job.Fail(ex.Friendly());
                error.Text = ex.Friendly();
            }
            finally
            {
                // Re-enables the list and card, then reruns Filter so the new instance shows as
                // installed. Filter reselects the same id, so the card is kept and its result
                // message stays visible.
                _installing = false;
                _versions.IsEnabled = true;
                bodyHost.IsEnabled = true;
                Filter();
            }
        });
        installButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        installButton.Background = Ui.Brush("KilnAccent");
        installButton.Foreground = new SolidColorBrush(Colors.White);
        installButton.Height = 32;
        // Resets the loader version list, add-on visibility, default name and preview icon, then
        // looks up loader versions. For Fabric on 1.20.1 the name becomes 1.20.1-Fabric.
        loader.SelectionChanged += async (_, _) =>
        {
            var revision = ++loaderRevision;
            var index = loader.SelectedIndex;
            loaderVersion.Items.Clear();
            error.Text = "";
            loaderVersion.Visibility = index == 0 ? Visibility.Collapsed : Visibility.Visible;
            fabricApi.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
            optiToggle.Visibility = optiVersion.Visibility = liteToggle.Visibility = Visibility.Collapsed;
            name.Text = index == 0 ? version.Id : $"{version.Id}-{loader.SelectedItem}";
            preview.Child = BlockIconControl.For(
                index switch { 1 => "Fabric", 2 => "Quilt", 3 => "Anvil", 4 => "NeoForge", _ => version.Kind.Icon() },
                44);
            // Vanilla needs no lookup, so Install is enabled at once.
            if (index == 0)
            {
                installButton.IsEnabled = true;
                return;
            }
            // Install stays disabled during the lookup so it cannot start with an empty version
            // list.
            installButton.IsEnabled = false;
            error.Text = T("正在读取加载器版本…", "Loading loader versions…");
            try
            {
                // Fabric and Quilt use one version source, Forge and NeoForge another; both end up
                // as plain strings for loaderVersion.
                var ids = index is 1 or 2
                    ? (await ModLoaderKindExtensions.Versions(index == 1 ? ModLoaderKind.Fabric : ModLoaderKind.Quilt, version.Id)).Select(v => v.Version).ToList()
                    : (await ForgeInstaller.Versions(index == 3 ? ForgeKind.Forge : ForgeKind.NeoForge, version.Id)).Select(v => v.VersionString).ToList();
                // Picking Fabric then Quilt quickly gives the Fabric lookup revision 1 while
                // loaderRevision is 2, so its result is dropped here; the same happens after
                // unload or once a newer card exists.
                if (!_alive || generation != _generation || revision != loaderRevision)
                    return;
                foreach (var id in ids)
                    loaderVersion.Items.Add(id);
                // The first entry is preselected. An empty list leaves -1 and an error message,
                // which also keeps Install disabled through the finally block.
                loaderVersion.SelectedIndex = ids.Count > 0 ? 0 : -1;
                error.Text = ids.Count == 0 ? T("没有适用于该游戏版本的加载器", "No loader for this game version") : "";
                if (index == 3)
                {
                    // Failed OptiFine or LiteLoader lookups become empty lists, so those add-ons
                    // simply stay hidden.
                    try { optifine = await OptiFine.Versions(version.Id); } catch { optifine = []; }
                    try { lite = await LiteLoader.Versions(version.Id); } catch { lite = []; }
                    if (!_alive || generation != _generation || revision != loaderRevision)
                        return;
                    optiVersion.Items.Clear();
                    foreach (var item in optifine) optiVersion.Items.Add(item.Display);
                    // The OptiFine toggle and picker appear only when there is a version to offer.
                    if (optifine.Count > 0) { optiVersion.SelectedIndex = 0; optiToggle.Visibility = optiVersion.Visibility = Visibility.Visible; }
                    if (lite.Count > 0) liteToggle.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // Errors are shown only while this is still the current card and loader choice.
                if (generation == _generation && revision == loaderRevision)
                    error.Text = ex.Friendly();
            }
            finally
            {
                // Install is re-enabled only when a loader version is selected. A stale handler
                // leaves the button to the newer one.
                if (generation == _generation && revision == loaderRevision)
                    installButton.IsEnabled = index == 0 || loaderVersion.SelectedIndex >= 0;
            }
        };
        bodyPanel.Children.Add(Ui.Text(T("Mod 加载器", "Mod loader"), 12, Microsoft.UI.Text.FontWeights.SemiBold));
        bodyPanel.Children.Add(Ui.Segmented(loader));
        bodyPanel.Children.Add(loaderVersion);
        bodyPanel.Children.Add(addons);
        bodyPanel.Children.Add(Ui.Text(T("名称", "Name"), 12, Microsoft.UI.Text.FontWeights.SemiBold));
        bodyPanel.Children.Add(name);
        bodyPanel.Children.Add(error);
        bodyPanel.Children.Add(installButton);
        _install.Children.Add(Ui.Card(T("安装", "Install"), bodyHost));
        await Task.CompletedTask;
    }
}
