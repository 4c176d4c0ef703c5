/*
 * Shows the dialogs that import installations from other launchers and install modpack archives,
 * then runs the work as jobs on the jobs page. The launcher import dialog can hand off to the
 * modpack installer when its form asks for an archive, and the installer ends with a dialog
 * listing files still to be fetched by hand. A static flag keeps a second launcher import dialog
 * from opening, and it is released before the imports run. InstanceCardUi holds small helpers for
 * instance cards: revealing a path in the file manager, icon buttons, an adaptive card grid and an
 * icon-beside-labels row.
 */
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App.Pages;

/// Dialog front ends over <see cref="LauncherImportForm"/> and <see cref="ModpackInstallForm"/>: importing
/// from other launchers and installing modpack archives. Only one launcher import dialog is shown at once.
public static class ImportPage
{
    /// <summary>
    /// Set while a launcher import dialog and its form are active, and cleared once the form has
    /// stopped, so import jobs can keep running while a new dialog is opened.
    /// </summary>
    private static bool _showing;
    /// <summary>
    /// Forwards both the Chinese and English text to Localization.T, which picks the one to show.
    /// </summary>
    private static string T(string zh, string en) => Kiln.Core.Localization.T(zh, en);

    public static async Task ShowDialog(XamlRoot root)
    {
        // A second call while a dialog is up returns at once, with no error.
        if (_showing) return;
        _showing = true;
        // Records whether this call still owns the flag, so the finally block clears it only if
        // the hand-off below was not reached.
        var ownsGuard = true;
        LauncherImportForm? form = null;
        // Starts empty so that cancelling, closing for a modpack or an exception all leave nothing
        // to import.
        IReadOnlyList<Kiln.Core.LauncherImport.Candidate> selected = Array.Empty<Kiln.Core.LauncherImport.Candidate>();
        try
        {
            form = new LauncherImportForm();
            string? modpack = null;
            var dialog = new KilnDialog
            {
                XamlRoot = root,
                Title = T("从其他启动器导入", "Import from other launchers"),
                Content = form,
                LeadingContent = form.ChooseButton,
                PreferredWidth = 560,
                SheetLayout = true,
                PrimaryButtonText = T("导入", "Import"),
                CloseButtonText = T("取消", "Cancel"),
                IsPrimaryButtonEnabled = false,
                DefaultButton = ContentDialogButton.Primary
            };
            // Keeps Import disabled until something is selected and shows the count, so three
            // selections read "Import (3)".
            form.Changed += () =>
            {
                var n = form.Selected.Count;
                dialog.IsPrimaryButtonEnabled = n > 0;
                dialog.PrimaryButtonText = n == 0 ? T("导入", "Import") : T($"导入（{n}）", $"Import ({n})");
            };
            // Closing the dialog this way makes ShowAsync return a non-Primary result, so the
            // selection stays empty and the modpack install takes over.
            form.ModpackRequested += path => { modpack = path; dialog.Hide(); };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                selected = form.Selected;
            // The finally block calls Stop again with the same selection, which also covers the
            // paths where an exception is thrown.
            await form.Stop(selected);
            _showing = false;
            ownsGuard = false;
            // A requested modpack is installed instead of any launcher import, and the guard is
            // already released before the install starts.
            if (modpack is not null) { await InstallModpack(root, modpack); return; }
            if (selected.Count == 0) return;

            var folder = LauncherSettings.Shared.MinecraftFolder;
            var plan = Kiln.Core.LauncherImport.Plan(selected, folder);
            MainWindow.Current.NavigateTo("jobs");
            // Every planned item starts at once as its own job on the thread pool. Each failure or
            // cancellation is recorded on that item's job, so one bad item does not stop the rest,
            // and WhenAll waits for all of them.
            await Task.WhenAll(plan.Select(async item =>
            {
                var job = MainWindow.NewJob(T($"导入 {item.Name}", $"Import {item.Name}"));
                try
                {
                    await Task.Run(() => Kiln.Core.LauncherImport.Run(item.Candidate, item.Name, folder, job));
                    job.State = Kiln.Core.Job.JobState.Success;
                }
                catch (OperationCanceledException) { job.State = Kiln.Core.Job.JobState.Cancelled; }
                catch (Exception ex) { job.Fail(ex.Friendly()); }
            }));
        }
        catch (Exception ex)
        {
            // Errors from building the form, showing the dialog or planning the imports end up
            // here and are shown to the user.
            await Ui.ShowError(root, ex);
        }
        finally
        {
            if (form is not null) await form.Stop(selected);
            if (ownsGuard) _showing = false;
        }
    }

    public static async Task ChooseModpack(XamlRoot root)
    {
        // A cancelled picker gives null, and nothing further happens.
        var file = await new KilnFileOpenPicker { FileTypeFilter = { ".mrpack", ".zip" } }.PickSingleFileAsync();
        if (file is not null) await InstallModpack(root, file.Path);
    }

    /// What an attempt to install a modpack came to.
    public enum InstallResult { Cancelled, Failed, Installed }

    /// Install an archive as a new instance: inspect it, ask for a name, install it as a job, then
    /// offer the files that have to be downloaded by hand.
    public static async Task<InstallResult> InstallModpack(XamlRoot root, string archive)
    {
        Kiln.Core.Job? job = null;
        try
        {
            // Inspection runs off the UI thread. If it throws, no job exists yet, so only the
            // error dialog appears.
            var info = await Task.Run(() => Kiln.Core.Modpack.Inspect(archive));
            var form = new ModpackInstallForm(info, LauncherSettings.Shared.MinecraftFolder);
            var dialog = new KilnDialog
            {
                XamlRoot = root,
                Title = T("安装整合包", "Install modpack"),
                Content = form,
                PreferredWidth = 480,
                SheetLayout = true,
                InitialFocus = form.InitialFocus,
                PrimaryButtonText = T("安装", "Install"),
                CloseButtonText = T("取消", "Cancel"),
                IsPrimaryButtonEnabled = form.IsValid,
                DefaultButton = ContentDialogButton.Primary
            };
            // Install stays enabled only while the form reports a valid name and settings.
            form.ValidationChanged += () => dialog.IsPrimaryButtonEnabled = form.IsValid;
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return InstallResult.Cancelled;
            // The null-forgiving operator relies on Install being enabled only while the form is
            // valid.
            var name = form.InstanceName!;
            job = MainWindow.NewJob(T($"安装 {info.Name}", $"Install {info.Name}"));
            MainWindow.Current.NavigateTo("jobs");
            var folder = LauncherSettings.Shared.MinecraftFolder;
            // Install reports the files that it could not download by itself.
            var needed = await Task.Run(() => Kiln.Core.Modpack.Install(archive, name, folder, job));
            // The new instance becomes the selected one before the manual download dialog opens.
            LauncherSettings.Shared.SelectedInstance = name;
            job.State = Kiln.Core.Job.JobState.Success;
            await ManualDownloads(root, needed);
            return InstallResult.Installed;
        }
        catch (OperationCanceledException)
        {
            // A cancellation that happens before the job exists returns Cancelled without touching
            // any job.
            if (job is not null) job.State = Kiln.Core.Job.JobState.Cancelled;
            return InstallResult.Cancelled;
        }
        catch (Exception ex)
        {
            job?.Fail(ex.Friendly());
            await Ui.ShowError(root, ex);
            return InstallResult.Failed;
        }
    }

    /// Show the files that still have to be downloaded by hand, if there are any. The form is
    /// started while the dialog is open and stopped when it closes.
    private static async Task ManualDownloads(XamlRoot root, IReadOnlyList<Kiln.Core.Modpack.ManualFile> files)
    {
        // An empty list skips the background work and the dialog.
        if (files.Count == 0) return;
        // The collected list can still come back empty, which is checked again below.
        var needed = await Task.Run(() => Kiln.Core.Modpack.CollectManualDownloads(files));
        if (needed.Count == 0) return;
        var form = new ManualDownloadsForm(needed);
        var dialog = new KilnDialog
        {
            XamlRoot = root,
            Title = T("还差这些文件", "These still need you"),
            Content = form,
            LeadingContent = form.Actions,
            PreferredWidth = 520,
            SheetLayout = true,
            CloseButtonText = T("稍后再说", "Later")
        };
        // The close button reads "Done" once no files remain, and "Later" otherwise.
        form.Changed += () => dialog.CloseButtonText = form.RemainingCount == 0 ? T("完成", "Done") : T("稍后再说", "Later");
        dialog.Closing += form.Stop;
        // ShowAsync is called before Start, so the form runs only while the dialog is open. Stop
        // is reached both from Closing and from the finally block.
        var shown = dialog.ShowAsync();
        form.Start();
        try { await shown; }
        finally { form.Stop(); }
    }
}

internal static class InstanceCardUi
{
    /// Open the parent folder in the system file manager with the given folder or file selected.
    internal static async Task Reveal(string path)
    {
        // The path must have a parent directory, since GetDirectoryName is asserted non-null.
        var parent = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path)!);
        var options = new Windows.System.FolderLauncherOptions();
        // An existing directory is selected as a folder, and any other path is looked up as a
        // file.
        options.ItemsToSelect.Add(Directory.Exists(path)
            ? await Windows.Storage.StorageFolder.GetFolderFromPathAsync(path)
            : await Windows.Storage.StorageFile.GetFileFromPathAsync(path));
        await Windows.System.Launcher.LaunchFolderAsync(parent, options);
    }

    /// A compact icon-only button with a tooltip and an accessible name.
    internal static Button IconButton(string glyph, string title, RoutedEventHandler clicked)
    {
        // The button is created with an empty label, and its content is then replaced by the
        // glyph.
        var button = Ui.Button("", clicked);
        button.Content = new FontIcon { Glyph = glyph, FontSize = 13 };
        button.Width = 28;
        button.Height = 28;
        button.MinWidth = 0;
        button.Padding = new Thickness(0);
        ToolTipService.SetToolTip(button, title);
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// Give a grid as many columns as `minimumWidth` cards fit and rebuild its rows as the width
    /// changes or the grid loads.
    internal static void Adapt(Grid grid, double minimumWidth, double spacing = 8)
    {
        grid.ColumnSpacing = spacing;
        grid.RowSpacing = spacing;
        Action arrange = () =>
        {
            // With a width of 600, a minimum of 180 and spacing of 8, (608)/(188) truncates to 3
            // columns. A width narrower than one card still yields 1 column through Math.Max.
            var columns = Math.Max(1, (int)((grid.ActualWidth + spacing) / (minimumWidth + spacing)));
            // Seven children in 3 columns need ceil(7/3) = 3 rows.
            var rows = (int)Math.Ceiling(grid.Children.Count / (double)columns);
            // Nothing to rebuild while the column and row counts stay the same.
            if (grid.ColumnDefinitions.Count == columns && grid.RowDefinitions.Count == rows) return;
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (var c = 0; c < columns; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (var r = 0; r < rows; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var index = 0; index < grid.Children.Count; index++)
            {
                // Children fill row by row, so index 4 in 3 columns lands in column 1 of row 1.
                Grid.SetColumn((FrameworkElement)grid.Children[index], index % columns);
                Grid.SetRow((FrameworkElement)grid.Children[index], index / columns);
            }
        };
        // Rearranging on resize, on load and once right now covers a grid that is already sized as
        // well as one not yet in the tree.
        grid.SizeChanged += (_, _) => arrange();
        grid.Loaded += (_, _) => arrange();
        arrange();
    }

    /// An icon beside its labels: the icon gets a fixed column `size` wide, the labels the rest.
    internal static Grid FileLabel(UIElement icon, UIElement labels, double size = 32)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(size) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The icon keeps the default column 0, and the labels take the star-sized column 1.
        row.Children.Add(icon);
        Grid.SetColumn((FrameworkElement)labels, 1);
        row.Children.Add(labels);
        return row;
    }
}
