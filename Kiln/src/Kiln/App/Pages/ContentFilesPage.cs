/*
 * Lists the files of one content folder inside an instance's game directory (resource packs,
 * shader packs or screenshots, chosen by the kind string) and lets the user add, open, save,
 * reveal or recycle them. The constructor builds the action buttons once and calls Reload. Reload
 * rebuilds the whole list on construction, on each Loaded, and after drops, additions and
 * deletions. The card and scroll container are created only on the first Reload; later calls
 * update the cached title text block that FindText located. Added and dropped ZIPs go through
 * Copy, which overwrites a same-named file in the folder.
 */
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AutomationProperties = Microsoft.UI.Xaml.Automation.AutomationProperties;
using Windows.ApplicationModel.DataTransfer;

namespace Kiln.App.Pages;

/// <summary>Resource packs, shader packs or screenshots of one instance.</summary>
public sealed class ContentFilesPage : UserControl
{
    private readonly McInstance _instance;
    private readonly string _kind;
    /// <summary>
    /// Recomputed on each access, so the kind string is used directly as the subfolder name under
    /// GameDir, such as "shaderpacks".
    /// </summary>
    private string Folder => Path.Combine(_instance.GameDir, _kind);
    private readonly StackPanel _list = new() { Spacing = 0 };
    private readonly string _title;
    private readonly Button[] _actions;
    /// <summary>
    /// Stays null until the first Reload builds the card. Later reloads write the new count into
    /// it.
    /// </summary>
    private TextBlock? _cardTitle;

    private static string T(string zh, string en) => Localization.T(zh, en);

    public ContentFilesPage(McInstance instance, string kind)
    {
        _instance = instance;
        _kind = kind;
        // Any kind other than "screenshots" or "shaderpacks" gets the resource pack title.
        _title = kind == "screenshots" ? T("截图", "Screenshots") : kind == "shaderpacks" ? T("光影", "Shaders") : T("资源包", "Resource packs");
        var actions = new List<Button>();
        // Screenshots get no add or download actions, and dropping is disabled for them below.
        if (kind != "screenshots")
        {
            actions.Add(Ui.Button(T("添加文件…", "Add files…"), async (_, _) => await Add()));
            actions.Add(Ui.Button(kind == "shaderpacks" ? T("下载光影", "Download shaders") : T("下载资源包", "Download resource packs"),
                (_, _) => { LauncherSettings.Shared.SelectedInstance = _instance.Name; MainWindow.Current.NavigateTo(kind == "shaderpacks" ? "shaders" : "resourcepacks"); }));
        }
        actions.Add(InstanceCardUi.IconButton("\uE8B7", T("打开文件夹", "Open folder"), async (_, _) =>
        {
            // The folder is created first so that opening it works even before any file exists.
            try { Directory.CreateDirectory(Folder); await global::Windows.System.Launcher.LaunchFolderPathAsync(Folder); }
            catch (Exception exception) { await Ui.ShowError(XamlRoot, exception); }
        }));
        _actions = actions.ToArray();
        Reload();
        // Reload runs again on every Loaded so that files changed while the page was away appear.
        // Content is already set, so the card is not rebuilt.
        Loaded += (_, _) => Reload();
        AllowDrop = kind != "screenshots";
        // Every drag is accepted as a copy. Filtering happens only in Drop.
        DragOver += (_, e) => e.AcceptedOperation = DataPackageOperation.Copy;
        Drop += async (_, e) =>
        {
            try
            {
                if (!e.DataView.Contains(StandardDataFormats.StorageItems)) { return; }
                foreach (var file in (await e.DataView.GetStorageItemsAsync()).OfType<Windows.Storage.StorageFile>())
                {
                    // Only storage files with a .zip extension, compared case-insensitively, are
                    // copied. Folders and other file types are silently ignored.
                    if (file.FileType.Equals(".zip", StringComparison.OrdinalIgnoreCase)) { Copy(file.Path); }
                }
                Reload();
            }
            catch (Exception exception) { await Ui.ShowError(XamlRoot, exception); }
        };
    }

    private void Reload()
    {
        // Everything is cleared first, so the hint, rows and notes are re-added on each call
        // rather than duplicated.
        _list.Children.Clear();
        // Names starting with a dot are skipped. Screenshots keep only png, jpg or jpeg files.
        // Other kinds keep everything except .txt files, subfolders included. For example,
        // "pack.ZIP" is kept and "notes.TXT" is dropped.
        var files = Directory.Exists(Folder)
            ? Directory.GetFileSystemEntries(Folder).Where(file => !Path.GetFileName(file).StartsWith('.')
                && (_kind == "screenshots"
                    ? new[] { ".png", ".jpg", ".jpeg" }.Contains(Path.GetExtension(file).ToLowerInvariant())
                    : !file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))).ToList()
            : [];
        // Screenshots are sorted by name in descending order and other kinds in ascending order,
        // both case-insensitively.
        files = _kind == "screenshots" ? files.OrderByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList()
            : files.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();;
        // For example, three shader files give "Shaders · 3".
        var title = $"{_title} · {files.Count}";
        if (_cardTitle is not null) { _cardTitle.Text = title; }

        if (Content is null)
        {
            // FindText searches the new card for a text block equal to the title. If none is
            // found, _cardTitle stays null and later counts are not shown.
            var card = Ui.CardWithActions(title, _actions, _list);
            _cardTitle = FindText(card, title);
            Content = Ui.Scroll(card);
        }

        // Loader names must match exactly. The hint appears only when none of the listed loaders
        // is present.
        if (_kind == "shaderpacks" && !_instance.Loaders.Any(loader => new[] { "Fabric", "Quilt", "Forge", "NeoForge", "OptiFine" }.Contains(loader)))
        {
            var hint = Ui.Text(T("光影需要 Iris（Fabric / Quilt）、Oculus（Forge）或 OptiFine。", "Shaders need Iris (Fabric / Quilt), Oculus (Forge) or OptiFine."), 12);
            hint.Margin = new Thickness(0, 0, 0, 12);
            hint.Foreground = Ui.Brush("KilnTextSecondary");
            _list.Children.Add(hint);
        }

        // Screenshots: an adaptive grid of preview cards.
        Microsoft.UI.Xaml.Controls.Grid? gallery = null;
        if (_kind == "screenshots")
        {
            gallery = new Microsoft.UI.Xaml.Controls.Grid { Name = "ScreenshotGallery" };
            _list.Children.Add(gallery);
        }

        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            var directory = Directory.Exists(file);
            var info = new FileInfo(file);
            var menu = new MenuFlyout();
            // Each menu action is wrapped so that a failure shows an error dialog instead of
            // escaping the click handler.
            void AddMenuItem(string title, Func<Task> clicked, bool enabled = true)
            {
                var item = new MenuFlyoutItem { Text = title, IsEnabled = enabled };
                item.Click += async (_, _) => { try { await clicked(); } catch (Exception exception) { await Ui.ShowError(XamlRoot, exception); } };
                menu.Items.Add(item);
            }
            AddMenuItem(T("打开", "Open"), async () =>
            {
                if (directory) { await global::Windows.System.Launcher.LaunchFolderPathAsync(file); return; }
                await global::Windows.System.Launcher.LaunchFileAsync(await global::Windows.Storage.StorageFile.GetFileFromPathAsync(file));
            });
            AddMenuItem(T("另存为…", "Save as…"), async () =>
            {
                if (directory) { return; }
                // "shot.png" becomes the suggested name "shot" with a single type choice of
                // ".png".
                var picker = new KilnFileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(name), FileTypeChoices = { { "File", new List<string> { Path.GetExtension(name) } } } };
                // The chosen destination is overwritten if it exists.
                if (await picker.PickSaveFileAsync() is { } destination) { File.Copy(file, destination.Path, true); }
            }, !directory);
            AddMenuItem(T("在文件资源管理器中显示", "Show in File Explorer"), async () => await InstanceCardUi.Reveal(file));
            menu.Items.Add(new MenuFlyoutSeparator());
            // Recycling is synchronous. Reload then rebuilds the list so the removed entry
            // disappears.
            AddMenuItem(T("移到回收站", "Move to Recycle Bin"), () => { Recycle.Delete(file); Reload(); return Task.CompletedTask; });

            var line = Ui.Text(Path.GetFileNameWithoutExtension(name), 13, Microsoft.UI.Text.FontWeights.Medium);
            line.MaxLines = 1; line.TextTrimming = TextTrimming.CharacterEllipsis;
            // Folders show a label in place of a size, because only files have a length to format.
            var detail = Ui.Text((directory ? T("文件夹", "Folder") : Job.FormatSize(info.Length)) + $" · {info.LastWriteTime:yyyy-MM-dd HH:mm}", 11.5);
            detail.Foreground = Ui.Brush("KilnTextSecondary");
            var text = Ui.Col(line, detail);
            text.Spacing = 4;
            if (_kind == "screenshots")
            {
                // A full-width 16:9 preview card; double-clicking it opens the image.
                var image = new Image
                {
                    Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(file)) { DecodePixelWidth = 480 },
                    Height = 110,           // re-sized to 16:9 of the card width by SizeChanged
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                var tile = new Button
                {
                    Content = image, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["KilnNavigationButton"], Padding = new Thickness(0),
                    BorderBrush = Ui.Brush("KilnStroke"), BorderThickness = new Thickness(1), HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch, ContextFlyout = menu
                };
                tile.SizeChanged += (_, _) => image.Height = Math.Max(1, (tile.ActualWidth - 2) * 9 / 16);  // 16:9, exact at the card width
                tile.DoubleTapped += async (_, _) => { try { await global::Windows.System.Launcher.LaunchFileAsync(await global::Windows.Storage.StorageFile.GetFileFromPathAsync(file)); } catch (Exception exception) { await Ui.ShowError(XamlRoot, exception); } };
                ToolTipService.SetToolTip(tile, name);
                AutomationProperties.SetName(tile, name);
                // gallery is non-null here because it was created under the same screenshots
                // condition.
                gallery!.Children.Add(tile);
            }
            else
            {
                // The content icon (pack.png of the pack) over a placeholder glyph.
                var iconBox = new Microsoft.UI.Xaml.Controls.Grid { Width = 32, Height = 32, Background = Ui.Brush("KilnPanelSecondary") };
                iconBox.Children.Add(new FontIcon { Glyph = _kind == "shaderpacks" ? "\uE706" : "\uE91B", FontSize = 18, Foreground = Ui.Brush("KilnTextSecondary") });
                // Folders supply pack.png from their root and archives supply it through Zip.Read.
                // When neither yields bytes, only the placeholder glyph remains.
                var icon = directory ? (File.Exists(Path.Combine(file, "pack.png")) ? File.ReadAllBytes(Path.Combine(file, "pack.png")) : null) : Zip.Read(file, "pack.png");
                if (icon is not null)
                {
                    var image = new Image { Width = 32, Height = 32, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
                    iconBox.Children.Add(image);
                    // The icon loads without being awaited. The image sits above the glyph in the
                    // same cell, so the glyph shows until decoding finishes, and it stays visible
                    // if decoding fails.
                    _ = LoadIcon(image, icon);
                }
                // A content row: icon + file name/detail on the left, actions on the right.
                var revealButton = InstanceCardUi.IconButton("\uE721", T("在文件资源管理器中显示", "Show in File Explorer"), async (_, _) => { try { await InstanceCardUi.Reveal(file); } catch (Exception exception) { await Ui.ShowError(XamlRoot, exception); } });
                var deleteButton = InstanceCardUi.IconButton("\uE74D", T("移到回收站", "Move to Recycle Bin"), async (_, _) =>
                {
                    try { Recycle.Delete(file); Reload(); } catch (Exception exception) { await Ui.ShowError(XamlRoot, exception); }
                });
                var row = Ui.RecordRow(InstanceCardUi.FileLabel(iconBox, text, 32), revealButton, deleteButton);
                // Relies on RecordRow placing the action buttons in a StackPanel at child index 1.
                // The cast throws otherwise.
                foreach (var action in ((StackPanel)row.Children[1]).Children.OfType<Button>()) { action.Width = 28; }
                row.ContextFlyout = menu;
                _list.Children.Add(row);
            }
        }
        // Runs once, after all tiles are in the grid.
        if (gallery is not null) { InstanceCardUi.Adapt(gallery, 180, 10); }

        // For screenshots, the empty gallery grid has already been added above this message.
        if (files.Count == 0)
        {
            var empty = Ui.Text(_kind == "screenshots" ? T("还没有截图，在游戏中按 F2 截图。", "No screenshots yet. Press F2 in game to take one.") : T($"还没有{_title}，可添加文件或拖放 ZIP 到这里。", $"No {_title.ToLowerInvariant()} yet. Add files or drop ZIP files here."), 12);
            empty.Margin = new Thickness(10, 16, 10, 16);
            empty.Foreground = Ui.Brush("KilnTextSecondary");
            _list.Children.Add(empty);
        }
        // The enable note appears only for resource packs that have at least one entry.
        if (_kind == "resourcepacks" && files.Count > 0)
        {
            var enable = Ui.Text(T("在游戏的“选项 → 资源包”中启用。", "Enable them in game under Options → Resource Packs."), 11.5);
            enable.Margin = new Thickness(10, 12, 10, 0);
            enable.Foreground = Ui.Brush("KilnTextSecondary");
            _list.Children.Add(enable);
        }
    }

    // Finds the card's title text block by its text.
    private static TextBlock? FindText(DependencyObject parent, string text)
    {
        // The search is depth-first through Panel children and Border children only. Other
        // containers are not entered, and the first match wins.
        if (parent is TextBlock tb && tb.Text == text) { return tb; }
        if (parent is Panel panel)
        {
            foreach (UIElement child in panel.Children) { if (FindText(child, text) is { } found) { return found; } }
        }
        if (parent is Border border && border.Child is not null) { return FindText(border.Child, text); }
        return null;
    }

    private static async Task LoadIcon(Image image, byte[] bytes)
    {
        try
        {
            // The stream is disposed only after SetSourceAsync completes, because of the await
            // inside the using scope.
            using var stream = new MemoryStream(bytes);
            var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
            image.Source = bitmap;
        }
        catch { /* no icon */ }
    }

    private void Copy(string path)
    {
        Directory.CreateDirectory(Folder);
        // A file with the same name in the folder is replaced.
        File.Copy(path, Path.Combine(Folder, Path.GetFileName(path)), true);
    }

    private async Task Add()
    {
        var picker = new KilnFileOpenPicker();
        // Only ZIP files can be picked, matching the extension check used for dropped files.
        picker.FileTypeFilter.Add(".zip");
        try
        {
            // All picked files are copied before a single Reload.
            foreach (var file in await picker.PickMultipleFilesAsync()) { Copy(file.Path); }
            Reload();
        }
        catch (Exception exception) { await Ui.ShowError(XamlRoot, exception); }
    }
}
