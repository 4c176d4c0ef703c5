/*
 * Shows a light-dismiss popup for choosing an item icon and returns the choice asynchronously: a
 * block kind from the grid or the typed name, an empty string for the default button, or null when
 * the popup closes with no pick. Texture loading is awaited first. Then the icon grid, the name
 * box and the bevelled frame are built, and the popup is placed near the anchor. Every exit path
 * completes one shared TaskCompletionSource.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Ui = Kiln.App.Pages.Ui;
using Media = Microsoft.UI.Xaml.Media;
namespace Kiln.App.DotScene;
/// Opens the item icon picker with search/block-kind input.
public static class IconPicker
{
    public static async Task<string?> Pick(
        XamlRoot root, string? current,
        FrameworkElement? anchor = null)
    {
        // Both awaits must finish before building, since the kind filter and the no-textures
        // notice below read Exists and HasTextures.
        await BlockTextures.Shared.Load(Kiln.Core.InstanceScanner.Scan(Kiln.Core.LauncherSettings.Shared.MinecraftFolder));
        await BlockTextures.Shared.Ensure(BlockTextures.Picker);
        // Grid buttons, the name box, the default button and the Closed handler all race to
        // complete this. TrySetResult keeps only the first, so the close that follows a pick
        // cannot overwrite the pick with null.
        var done = new TaskCompletionSource<string?>();
        var popup = new Microsoft.UI.Xaml.Controls.Primitives.Popup
        { XamlRoot = root, IsLightDismissEnabled = true, ShouldConstrainToRootBounds = true };

        var panel = new StackPanel { Spacing = 10, Width = 324 };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Ui.Text(Kiln.Core.Localization.T("选择图标", "Choose an icon"), 13, Microsoft.UI.Text.FontWeights.SemiBold));
        // Unlike null, an empty string tells the caller to revert to the default icon.
        var reset = Ui.Button(Kiln.Core.Localization.T("恢复默认", "Use default"), (_, _) => { done.TrySetResult(""); popup.IsOpen = false; });
        Grid.SetColumn(reset, 1); head.Children.Add(reset);
        panel.Children.Add(head);

        var grid = new Grid();
        for (int i = 0; i < 9; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        // When no textures are loaded at all, every picker kind is kept so the grid is not empty;
        // otherwise kinds without a texture are dropped.
        var kinds = BlockTextures.Picker.Where(k => BlockTextures.Shared.Exists(k) || !BlockTextures.Shared.HasTextures).ToList();
        for (int i = 0; i < kinds.Count; i++)
        {
            // A new 36-pixel row starts at every ninth entry, in step with the row index set
            // below.
            if (i % 9 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            var kind = kinds[i];

            var entry = new Grid { Width = 36, Height = 36, Background = new Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 139, 139, 139)) };
            var icon = BlockIconControl.For(kind, 26);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            entry.Children.Add(icon);
            // Dark top-left and white bottom-right edges draw an inset slot bevel; hit testing is
            // off so clicks reach the button underneath.
            entry.Children.Add(new Border { IsHitTestVisible = false, BorderBrush = new Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 55, 55, 55)), BorderThickness = new Microsoft.UI.Xaml.Thickness(1, 1, 0, 0) });
            entry.Children.Add(new Border { IsHitTestVisible = false, BorderBrush = new Media.SolidColorBrush(Microsoft.UI.Colors.White), BorderThickness = new Microsoft.UI.Xaml.Thickness(0, 0, 1, 1) });
            // The current kind gets an extra 2-pixel white outline.
            if (kind == current)
                entry.Children.Add(new Border { BorderBrush = new Media.SolidColorBrush(Microsoft.UI.Colors.White), BorderThickness = new Microsoft.UI.Xaml.Thickness(2), IsHitTestVisible = false });
            var btn = new Button { Content = entry, Padding = new Microsoft.UI.Xaml.Thickness(0), Width = 36, Height = 36, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["KilnNavigationButton"] };
            // The tooltip drops the six-character block: prefix, so block:stone shows as stone.
            ToolTipService.SetToolTip(btn, kind.StartsWith("block:") ? kind[6..] : kind);
            btn.Click += (_, _) => { done.TrySetResult(kind); popup.IsOpen = false; };
            // Entry i goes to column i % 9 and row i / 9; for example, i = 10 lands in row 1,
            // column 1.
            Grid.SetColumn(btn, i % 9); Grid.SetRow(btn, i / 9);
            grid.Children.Add(btn);
        }
        panel.Children.Add(grid);
        if (!BlockTextures.Shared.HasTextures)
            panel.Children.Add(Ui.Text(Kiln.Core.Localization.T(
                "安装任意一个 1.13 或更新版本后，这里会显示游戏里的方块材质。",
                "Install any version from 1.13 on to see in-game block textures here."), 11.5));

        // Any other block, by its texture name.
        var input = new TextBox { PlaceholderText = Kiln.Core.Localization.T("材质名，例如 diamond_ore", "Texture name, e.g. diamond_ore"), MinWidth = 0 };
        var error = Ui.Text("", 11.5);
        async Task Use()
        {
            // Lowercasing comes first so the prefix removal matches any case: Minecraft:Diamond
            // Ore becomes diamond ore, then diamond_ore, giving the kind block:diamond_ore.
            string name = input.Text.Trim().ToLowerInvariant().Replace("minecraft:", "").Replace(' ', '_');
            // Blank input does nothing and leaves any earlier error text.
            if (name.Length == 0) return;
            string kind = "block:" + name;
            // The texture is fetched on demand before Exists is checked. If it is still missing,
            // the popup stays open and the error line names it.
            await BlockTextures.Shared.Ensure(new[] { kind });
            if (BlockTextures.Shared.Exists(kind)) { done.TrySetResult(kind); popup.IsOpen = false; }
            else error.Text = Kiln.Core.Localization.T("没有找到方块材质 " + name + "。", "No block texture named " + name + " was found.");
        }
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(input);
        var useBtn = Ui.Button(Kiln.Core.Localization.T("使用", "Use"), async (_, _) => await Use());
        Grid.SetColumn(useBtn, 1); row.Children.Add(useBtn);
        // Enter submits like the Use button, and marking it handled stops the key from travelling
        // further.
        input.KeyDown += async (_, args) => { if (args.Key == Windows.System.VirtualKey.Enter) { args.Handled = true; await Use(); } };
        panel.Children.Add(Ui.Text(Kiln.Core.Localization.T("其他方块", "Another block"), 12, Microsoft.UI.Text.FontWeights.Medium));
        panel.Children.Add(row);
        panel.Children.Add(error);

        // The dialog's own frame: grey bevel on near-white.
        var body = new Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(12),
            Background = new Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 198, 198, 198)),
            BorderBrush = new Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(2, 2, 0, 0),
            Child = panel,
            RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Light
        };
        var frame = new Border
        {
            BorderBrush = new Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 85, 85, 85)),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0, 0, 2, 2),
            Child = body
        };
        popup.Child = frame;
        // Drops below the control that was clicked, rather than floating
        // near the top center of the window.
        var x = anchor?.TransformToVisual(root.Content).TransformPoint(new Windows.Foundation.Point(0, anchor.ActualHeight))
                  ?? new Windows.Foundation.Point((root.Size.Width - 352) / 2, 90);
        // Measuring before opening fills DesiredSize for the vertical clamp. The width 352 is the
        // panel's 324, plus 12 of padding on each side, plus the 2-pixel left and right borders.
        frame.Measure(new Windows.Foundation.Size(352, root.Size.Height - 40));
        // The left edge stays at least 12 pixels from the window's left. The limit 364 = 352 + 12
        // keeps a 12-pixel right margin, and Math.Max keeps the range valid in a narrow window.
        popup.HorizontalOffset = Math.Clamp(x.X, 12, Math.Max(12, root.Size.Width - 364));
        // The top sits 6 pixels below the anchor, or at 96 with no anchor, clamped so the frame's
        // bottom stays 12 pixels above the window bottom.
        popup.VerticalOffset = Math.Clamp(x.Y + 6, 12, Math.Max(12, root.Size.Height - frame.DesiredSize.Height - 12));
        // A light dismiss, or any close without a pick, resolves the task as null.
        popup.Closed += (_, _) => done.TrySetResult(null);
        popup.IsOpen = true;
        return await done.Task;
    }
}
