/*
 * Lets the user choose folders or files through an in-app dialog and hands back StorageFolder or
 * StorageFile objects. KilnFolderPicker and KilnFileOpenPicker pass their FileTypeFilter list to
 * KilnFileBrowser.Pick and convert the returned paths, treating an empty array as a cancel. Pick
 * builds a path box, shortcut buttons, an entry list and a status line, then reshows the dialog
 * until the choice is valid or the user cancels. The last folder browsed is kept in a static field
 * shared by every picker, so the next dialog opens there.
 */
using Kiln.App.Pages;
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using Windows.System;

namespace Kiln.App;

public sealed class KilnFolderPicker
{
    public List<string> FileTypeFilter { get; } = new();

    public async Task<StorageFolder?> PickSingleFolderAsync()
    {
        var paths = await KilnFileBrowser.Pick(folders: true, save: false, multiple: false, FileTypeFilter);
        // Pick returns an empty array when the dialog is cancelled, and that is reported as null.
        return paths.Length == 0 ? null : await StorageFolder.GetFolderFromPathAsync(paths[0]);
    }
}

public sealed class KilnFileOpenPicker
{
    public List<string> FileTypeFilter { get; } = new();

    public async Task<StorageFile?> PickSingleFileAsync()
    {
        var paths = await KilnFileBrowser.Pick(folders: false, save: false, multiple: false, FileTypeFilter);
        return paths.Length == 0 ? null : await StorageFile.GetFileFromPathAsync(paths[0]);
    }

    public async Task<IReadOnlyList<StorageFile>> PickMultipleFilesAsync()
    {
        var files = new List<StorageFile>();
        // Paths are converted one at a time in selection order, and a cancel yields an empty list.
        foreach (var path in await KilnFileBrowser.Pick(folders: false, save: false, multiple: true, FileTypeFilter))
            files.Add(await StorageFile.GetFileFromPathAsync(path));
        return files;
    }

}

internal static class KilnFileBrowser
{
    /// <summary>
    /// Go updates this on every successful navigation, and it lasts for the process lifetime; a
    /// folder that has since been deleted falls back to the user profile when the next dialog
    /// opens.
    /// </summary>
    static string _lastFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// folders lists only folders and returns one; save adds a file name box and returns a single
    /// destination; allowFolders accepts both files and folders. The result is always an empty
    /// array on cancel.
    /// </summary>
    public static async Task<string[]> Pick(
        bool folders, bool save, bool multiple, IReadOnlyList<string> filters,
        string name = "", bool allowFolders = false, string? title = null)
    {
        var root = App.MainAppWindow.Content.XamlRoot;
        var path = new TextBox {
            Text = Directory.Exists(_lastFolder) ? _lastFolder : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var fileName = new TextBox { Text = name, PlaceholderText = Localization.T("文件名", "File name"), MinWidth = 0 };
        var status = Ui.Text("", 11.5);
        var list = new ListView { Height = 280, IsItemClickEnabled = false, SelectionMode = multiple ? ListViewSelectionMode.Multiple : ListViewSelectionMode.Single };
        var body = new Grid { RowSpacing = 10, MinWidth = 620 };
        // This makes five Auto rows: path bar 0, shortcuts 1, list 2, file name 3 (save mode only)
        // and status 4.
        for (int i = 0; i < 4; i++) body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        string current = path.Text;
        // Entries are enumerated and sorted, folders first and then by name ignoring case, before
        // current, the path box and _lastFolder change. A missing or unreadable folder therefore
        // only sets the status text.
        void Go(string folder)
        {
            try
            {
                folder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder));
                if (!Directory.Exists(folder)) throw new IOException(Localization.T("文件夹不存在", "Folder does not exist"));
                var entries = Directory.EnumerateFileSystemEntries(folder).OrderBy(f => !Directory.Exists(f)).ThenBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase).ToList();
                list.Items.Clear(); current = folder; path.Text = folder; _lastFolder = folder; status.Text = "";
                foreach (var entry in entries)
                {
                    bool isFolder = Directory.Exists(entry);
                    // Folders are always shown. Files are hidden in folder mode, or when a filter
                    // is set that lacks "*" and no pattern matches the extension. With the pattern
                    // "*.png", "photo.PNG" is kept because ".png" is compared ignoring case, and
                    // "notes.txt" is skipped.
                    if (!isFolder && (folders || (filters.Count > 0 && !filters.Contains("*") && !filters.Any(f => Path.GetExtension(entry).Equals(f.TrimStart('*'), StringComparison.OrdinalIgnoreCase))))) continue;
                    var grid = new Grid { ColumnSpacing = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                    grid.Children.Add(Ui.Text((isFolder ? "▸  " : "    ") + Path.GetFileName(entry), 12.5));
                    // 1536 bytes shows as "1.5 KB".
                    var size = Ui.Text(isFolder ? Localization.T("文件夹", "Folder") : $"{new FileInfo(entry).Length / 1024d:N1} KB", 11.5);
                    Grid.SetColumn(size, 1); grid.Children.Add(size);
                    list.Items.Add(new ListViewItem { Content = grid, Tag = entry, HorizontalContentAlignment = HorizontalAlignment.Stretch });
                }
            }
            catch (Exception ex) { status.Text = ex.Friendly(); }
        }
        var pathBar = new Grid { ColumnSpacing = 8 };
        pathBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pathBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // At a drive root GetParent gives null, so the current folder is simply reloaded.
        pathBar.Children.Add(Ui.Button("↑", (_, _) => Go(Directory.GetParent(current)?.FullName ?? current)));
        Grid.SetColumn(path, 1);
        pathBar.Children.Add(path);
        body.Children.Add(pathBar);
        var shortcuts = Ui.Row();
        foreach (var folder in new[] { (Localization.T("用户目录", "Home"), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), (Localization.T("桌面", "Desktop"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)), (Localization.T("下载", "Downloads"), Paths.Downloads) })
            shortcuts.Children.Add(Ui.Button(folder.Item1, (_, _) => Go(folder.Item2)));
        // Drives are read once when the dialog is built, and drives that are not ready are left
        // out.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            shortcuts.Children.Add(Ui.Button(drive.RootDirectory.FullName, (_, _) => Go(drive.RootDirectory.FullName)));
        Grid.SetRow(shortcuts, 1); body.Children.Add(shortcuts);
        path.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; Go(path.Text); } };
        // Double-tapping a file does nothing; only folders are entered.
        list.DoubleTapped += (_, _) => { if (list.SelectedItem is ListViewItem { Tag: string p } && Directory.Exists(p)) Go(p); };
        // Picking an existing file fills the name box so that it can be overwritten.
        if (save) list.SelectionChanged += (_, _) => { if (list.SelectedItem is ListViewItem { Tag: string p } && File.Exists(p)) fileName.Text = Path.GetFileName(p); };
        Go(current);
        Grid.SetRow(list, 2); body.Children.Add(list);
        if (save) { Grid.SetRow(fileName, 3); body.Children.Add(fileName); }
        Grid.SetRow(status, 4); body.Children.Add(status);

        // The same body is reused on every pass, so the folder, selection and status survive each
        // reshow.
        while (true)
        {
            var result = await new KilnDialog
            {
                XamlRoot = root, PreferredWidth = 680, Title = title ?? (save ? Localization.T("另存为", "Save as") : allowFolders ? Localization.T("选择文件夹或压缩包", "Choose folder or archive") : folders ? Localization.T("选择文件夹", "Choose a folder") : Localization.T("选择文件", "Choose files")),
                Content = body, PrimaryButtonText = save ? Localization.T("保存", "Save") : Localization.T("选择", "Choose"), CloseButtonText = Localization.T("取消", "Cancel")
            }.ShowAsync();
            if (result != ContentDialogResult.Primary) return Array.Empty<string>();
            // Each Tag holds the entry's full path.
            var selected = list.SelectedItems.OfType<ListViewItem>().Select(i => i.Tag as string).Where(p => p != null).Cast<string>().ToArray();
            if (save)
            {
                string chosen = fileName.Text.Trim();
                // An empty name, invalid characters or a trailing dot keep the dialog open with a
                // message.
                if (chosen.Length == 0 || chosen.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || chosen.EndsWith('.')) { status.Text = Localization.T("请输入有效的文件名", "Enter a valid file name"); continue; }
                // "report" with the filters ["*.csv"] becomes "report.csv". With no filters, or
                // only "*", the name is left unchanged.
                if (Path.GetExtension(chosen).Length == 0 && filters.FirstOrDefault(f => f != "*") is { } extension) chosen += extension.TrimStart('*');
                string destination = Path.Combine(current, chosen);
                // Declining the replacement returns the user to the save dialog instead of
                // cancelling.
                if (File.Exists(destination) && await new KilnDialog { XamlRoot = root, Title = Localization.T("替换已有文件？", "Replace existing file?"), Content = destination, PrimaryButtonText = Localization.T("替换", "Replace"), CloseButtonText = Localization.T("取消", "Cancel") }.ShowAsync() != ContentDialogResult.Primary) continue;
                return new[] { destination };
            }
            // Pressing Choose with no folder selected returns the folder being shown.
            if (folders) return new[] { selected.FirstOrDefault(Directory.Exists) ?? current };
            // Selected entries that no longer exist are dropped.
            if (allowFolders) { return selected.Length > 0 ? selected.Where(p => File.Exists(p) || Directory.Exists(p)).ToArray() : new[] { current }; }
            var files = selected.Where(File.Exists).ToArray();
            if (files.Length > 0) return files;
            // In file mode, choosing a folder opens it rather than returning it; any other case
            // prompts for a file and loops.
            string? folder = selected.FirstOrDefault();
            if (folder != null && Directory.Exists(folder)) Go(folder);
            else status.Text = Localization.T("请选择一个文件", "Choose a file");
        }
    }
}
