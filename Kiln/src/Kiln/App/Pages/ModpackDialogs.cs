/*
 * Builds the dialogs for exporting an instance as a modpack and for installing one. Export lists
 * the exportable items off the UI thread and shows them in a form that keeps a set of selected
 * paths, raising SelectionChanged so the dialog enables its primary button only while something is
 * selected. After the user confirms and picks an .mrpack destination, the form's values are copied
 * and Modpack.Export runs on a background task tracked by a job. The install form proposes a free
 * instance name and revalidates it on every edit, raising ValidationChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Kiln.Core;
using static Kiln.Core.Modpack;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App.Pages;

/// <summary>
/// Form for the export dialog: pack metadata boxes on top, then a scrollable checklist of
/// exportable paths with their icon, size and a personal-data tag.
/// </summary>
internal sealed class ModpackExportForm : UserControl
{
    private readonly TextBox _name;
    private readonly TextBox _version = new() { Text = "1.0.0" };
    private readonly TextBox _summary = new();
    private readonly string _fallbackName;
    /// <summary>
    /// Paths of the checked rows, compared case-insensitively; seeded from suggested items in the
    /// constructor and updated by each checkbox's events.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);

    public event Action? SelectionChanged;

    public ModpackExportForm(string name, IReadOnlyList<ExportItem> items)
    {
        _fallbackName = name;
        _name = new TextBox { Text = name, Tag = "PackName" };
        _version.Tag = "PackVersion";
        _summary.Tag = "PackSummary";
        var metadata = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        metadata.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        metadata.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Labels pair with metaBoxes by index, so row i puts label i in column 0 and box i in
        // column 1.
        string[] metaLabels = [T("名称", "Name"), T("版本", "Version"), T("简介", "Summary")];
        var metaBoxes = new[] { _name, _version, _summary };
        for (var i = 0; i < metaBoxes.Length; i++)
        {
            metadata.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = Ui.Text(metaLabels[i], 12);
            label.Foreground = Ui.Brush("KilnTextSecondary");
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(label, i);
            metadata.Children.Add(label);
            var box = metaBoxes[i];
            box.MinWidth = 0; box.Height = 28;
            box.VerticalContentAlignment = VerticalAlignment.Center;
            Grid.SetRow(box, i);
            Grid.SetColumn(box, 1);
            metadata.Children.Add(box);
        }
        _summary.PlaceholderText = T("可选", "Optional");
        var rows = new StackPanel { Spacing = 0 };
        foreach (var item in items)
        {
            // The checkbox handlers are attached after IsChecked is set, so no Checked event fires
            // during construction; suggested paths must be added here for Selected to match the
            // initial ticks.
            if (item.Suggested) _selected.Add(item.Path);
            var row = new Grid { ColumnSpacing = 10, Padding = new(6, 5, 6, 5) };
            // A negative width marks the star column: checkbox 20, icon 18, path fills the rest,
            // tag 65, size 68.
            double[] widths = [20, 18, -1, 65, 68];
            foreach (var w in widths) row.ColumnDefinitions.Add(new() { Width = w < 0 ? new GridLength(1, GridUnitType.Star) : new(w) });
            var add = new CheckBox { IsChecked = item.Suggested, Tag = item.Path, MinHeight = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(add, item.Path);
            // HashSet Add and Remove have no effect on a path already present or absent, so
            // repeated events leave the set consistent.
            add.Checked += (_, _) => { _selected.Add(item.Path); SelectionChanged?.Invoke(); };
            add.Unchecked += (_, _) => { _selected.Remove(item.Path); SelectionChanged?.Invoke(); };
            row.Children.Add(add);
            var icon = new FontIcon { Glyph = item.IsDirectory ? "\uE8B7" : "\uE7C3", FontSize = 14 };
            icon.Foreground = Ui.Brush("KilnTextSecondary");
            Grid.SetColumn(icon, 1);
            row.Children.Add(icon);
            var path = Ui.Text(item.Path, 12.5);
            path.TextWrapping = TextWrapping.Wrap;
            path.TextTrimming = TextTrimming.CharacterEllipsis;
            path.VerticalAlignment = VerticalAlignment.Center;
            ToolTipService.SetToolTip(path, item.Path);
            Grid.SetColumn(path, 2);
            row.Children.Add(path);
            // Only items that are not suggested get the personal-data tag; otherwise column 3
            // stays empty.
            if (!item.Suggested)
            {
                var p = Ui.Text(T("个人数据", "Personal"), 10.5);
                p.Foreground = Ui.Brush("KilnTextSecondary");
                p.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(p, 3);
                row.Children.Add(p);
            }
            var size = Ui.Text(Job.FormatSize(item.Size), 11.5);
            size.Foreground = Ui.Brush("KilnTextSecondary");
            size.VerticalAlignment = VerticalAlignment.Center;
            size.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(size, 4);
            row.Children.Add(size);
            rows.Children.Add(row);
        }
        // With no items the list shows a message, and Selected stays empty, so the export button
        // is disabled.
        if (items.Count == 0) rows.Children.Add(Ui.Text(T("没有可导出的内容。", "There is no content to export."), 12));
        var list = new Border { BorderBrush = Ui.Brush("KilnStroke"), BorderThickness = new(1), Background = Ui.Brush("KilnPanelSecondary"),
            Child = new ScrollViewer { Content = rows, Height = 220, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled } };
        var note = Ui.Text(T("在 Modrinth 上能找到的 Mod、资源包与光影只记录下载地址，不打包文件本身；其余文件直接打包。", "Mods, resource packs and shaders found on Modrinth are referenced by download link; everything else is packed."),
            11.5);
        note.Foreground = Ui.Brush("KilnTextSecondary");
        Content = Ui.Col(metadata, Ui.Text(T("包含的内容", "Include"), 12, FontWeights.SemiBold), list, note);
        ((StackPanel)Content).Spacing = 12;
    }

    public IReadOnlySet<string> Selected => _selected;

    /// <summary>
    /// A blank name falls back to the instance name the form was built with; otherwise it is
    /// trimmed, e.g. "  My Pack " gives "My Pack".
    /// </summary>
    public string PackName => string.IsNullOrWhiteSpace(_name.Text) ? _fallbackName : _name.Text.Trim();

    /// <summary>
    /// A blank version falls back to "1.0.0", the same value the box starts with.
    /// </summary>
    public string Version => string.IsNullOrWhiteSpace(_version.Text) ? "1.0.0" : _version.Text.Trim();

    public string Summary => _summary.Text.Trim();

    public Control InitialFocus => _name;

    private static string T(string zh, string en) => Localization.T(zh, en);
}

/// <summary>
/// Form for installing a modpack: a card describing the pack, an editable instance name and a
/// warning line for an invalid name.
/// </summary>
internal sealed class ModpackInstallForm : UserControl
{
    private readonly TextBox _name;
    private readonly string _folder;
    private readonly TextBlock _warning = Ui.Text("", 11.5);

    public ModpackInstallForm(Modpack.Info info, string folder)
    {
        _folder = folder;
        // The starting name comes from LauncherImport.AvailableName for the pack name in the
        // target folder.
        _name = new TextBox { Text = LauncherImport.AvailableName(info.Name, folder), MinWidth = 0, Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center };
        var meta = Ui.Col(Ui.Text($"{info.Name} {info.Version}", 14, FontWeights.SemiBold));
        meta.Spacing = 4;
        if (!string.IsNullOrWhiteSpace(info.Summary))
        { var s = Ui.Text(info.Summary, 12); s.MaxLines = 2; s.Foreground = Ui.Brush("KilnTextSecondary"); meta.Children.Add(s); }
        var tags = Ui.Row();
        tags.Spacing = 6;
        // Tags show the game version, the loader kind and version (or Vanilla when Loader is
        // null), the file count and the format kind.
        foreach (var text in new[] { "Minecraft " + info.GameVersion, info.Loader is { } l ? l.Kind + " " + l.Version : T("原版", "Vanilla"),
            T($"{info.FileCount} 个文件", $"{info.FileCount} files"), info.FormatKind.ToString() })
            tags.Children.Add(new Border { Padding = new(5, 3, 5, 3), Background = Ui.Brush("KilnPanelSecondary"), BorderBrush = Ui.Brush("KilnStroke"),
                BorderThickness = new(1), Child = Ui.Text(text, 10.5) });
        meta.Children.Add(tags);
        var card = new Grid { ColumnSpacing = 12 };
        card.ColumnDefinitions.Add(new() { Width = new(48) });
        card.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        card.Children.Add(new FontIcon { Glyph = "\uE7B8", FontSize = 26, Foreground = Ui.Brush("KilnTextSecondary") });
        Grid.SetColumn(meta, 1);
        card.Children.Add(meta);
        var hint = Ui.Text(T("整合包会安装为使用独立游戏目录的新版本。", "The modpack is installed as a new instance with its own game directory."), 11.5);
        hint.Foreground = Ui.Brush("KilnTextSecondary");
        Content = Ui.Col(card, Ui.Text(T("版本名称", "Instance name"), 12, FontWeights.SemiBold), _name, _warning, hint);
        // Validate also runs once right away, so the warning and any listener reflect the proposed
        // name before the first edit.
        _name.TextChanged += (_, _) => Validate();
        Validate();
    }

    public string InstanceName => _name.Text.Trim();

    /// <summary>
    /// Recomputes validation on each read instead of caching Validate's outcome; a null message
    /// means the name is valid.
    /// </summary>
    public bool IsValid => InstanceManager.ValidateName(InstanceName, _folder) is null;

    public Control InitialFocus => _name;

    public event Action? ValidationChanged;

    private static string T(string zh, string en) => Localization.T(zh, en);

    private void Validate()
    {
        _warning.Text = InstanceManager.ValidateName(InstanceName, _folder) ?? "";
        // Collapsed when there is no message, so an empty warning takes no space.
        _warning.Visibility = _warning.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ValidationChanged?.Invoke();
    }
}

internal static class ModpackDialogs
{
    private static string T(string zh, string en) => Localization.T(zh, en);

    /// <summary>
    /// Any failure while listing items or showing the dialog lands in the outer catch and is
    /// reported as an error in the dialog's root.
    /// </summary>
    public static async Task Export(XamlRoot root, McInstance instance)
    {
        try
        {
            // Listing items runs on a background task so the UI stays responsive while the
            // instance is scanned.
            var items = await Task.Run(() => Modpack.ExportItems(instance));
            var form = new ModpackExportForm(instance.Name, items);
            var dialog = new KilnDialog
            {
                XamlRoot = root,
                Title = T("导出整合包", "Export modpack"),
                Content = form,
                PreferredWidth = 520,
                SheetLayout = true,
                InitialFocus = form.InitialFocus,
                PrimaryButtonText = T("导出…", "Export…"),
                CloseButtonText = T("取消", "Cancel"),
                IsPrimaryButtonEnabled = form.Selected.Count > 0,
            };
            // Keeps the primary button in step with the selection while the dialog is open.
            form.SelectionChanged += () => dialog.IsPrimaryButtonEnabled = form.Selected.Count > 0;
            // The dialog is shown again after a cancelled file pick; any result other than Primary
            // ends the loop.
            while (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // Characters that are invalid in file names become '_'; e.g. name "Pack: Two" and
                // version "1.0" suggest "Pack_ Two-1.0" on Windows.
                var fileName = new string((form.PackName + "-" + form.Version).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                var output = (await KilnFileBrowser.Pick(false, true, false, [".mrpack"], fileName)).FirstOrDefault();
                // A cancelled picker returns null here, and continue reopens the dialog with the
                // form's values intact.
                if (output is null) continue;
                // The text boxes are read here on the UI thread, before the background task
                // starts, and the selection is copied so later checkbox changes cannot alter what
                // gets exported.
                var name = form.PackName; var version = form.Version; var summary = form.Summary; var include = form.Selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var job = MainWindow.NewJob(T("导出整合包 " + name, "Export modpack " + name));
                try
                {
                    // The result reports how many files were linked from Modrinth and how many
                    // were packed into the archive.
                    var result = await Task.Run(() => Modpack.Export(instance, name, version, summary, include, output, job));
                    job.State = Job.JobState.Success;
                    await App.ShowInfo(App.MainAppWindow, T($"已导出：{result.Linked} 个文件引用 Modrinth，{result.Embedded} 个文件已打包。",
                        $"Exported: {result.Linked} files linked from Modrinth, {result.Embedded} packed."));
                }
                catch (OperationCanceledException) { job.State = Job.JobState.Cancelled; }
                catch (Exception ex) { job.Fail(ex.Friendly()); await Ui.ShowError(root, ex); }
                // After one export attempt, whether it succeeded, failed or was cancelled, the
                // loop ends instead of showing the dialog again.
                break;
            }
        }
        catch (Exception ex) { await Ui.ShowError(root, ex); }
    }
}
