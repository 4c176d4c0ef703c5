/*
 * Builds a preview of account chips over a scene and runs a sequence of account chip checks in a
 * live window, reporting each named condition to the check callback as true or false. Run first
 * writes a 64×64 skin image to the fixture folder, then shows chips through the window's
 * diagnostics view. Later checks depend on earlier steps: the file must exist before accounts
 * point at it, and layout must be forced before sizes are read. The final loop changes the
 * window's language and size and restores both afterwards. All element lookups go through
 * Descendants.
 */
using Kiln.Core;
using Kiln.Core.DotScene;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
namespace Kiln.App;

static class AccountUiChecks
{
    /// <summary>
    /// Stacks a title row with a page-style chip, a 350-high scene with a scene-style chip at its
    /// top right, and an empty chip. The skin path names the file Run writes; nothing here creates
    /// it.
    /// </summary>
    internal static FrameworkElement Preview (string fixtureRoot)
    {
        var account = new Account { Name = "Pixel_Player", Uuid = Account.OfflineUuid("Pixel_Player"), Kind = Account.AccountKind.Offline,
            Skin = new Account.OfflineSkin { File = Path.Combine(fixtureRoot, "account-avatar.png") } };
        var root = new StackPanel { Spacing = 16, Padding = new Thickness(28, 48, 28, 24) };
        var normal = new AccountChip(false);
        normal.SetAccount(account);
        var title = new Grid();
        title.Children.Add(Pages.Ui.Text("账号入口与 26.3 场景检查", 21, Microsoft.UI.Text.FontWeights.Bold));
        title.Children.Add(normal);
        root.Children.Add(title);
        var scene = new Grid { Height = 350 };
        scene.Children.Add(new DotScene.DotSceneControl { Scene = new WildernessBound() });
        // Run's checks treat the chip made with true as the scene chip, with white text on dark
        // glass.
        var chip = new AccountChip(true) { Margin = new Thickness(0, 18, 22, 0), VerticalAlignment = VerticalAlignment.Top };
        // Run expects the pin icon to be visible after the two-argument call and collapsed after
        // the one-argument call.
        chip.SetAccount(account, true);
        scene.Children.Add(chip);
        root.Children.Add(scene);
        // This chip has no account, so it shows the signed-out state.
        root.Children.Add(new AccountChip(false));
        return root;
    }

    internal static async Task Run (MainWindow window, string fixtureRoot, Action<string, bool> check)
    {
        // A BGRA buffer of 64×64 pixels at 4 bytes each (16384 bytes), with a row stride of 256
        // bytes.
        var pixels = new byte[64 * 64 * 4];
        void Fill (int sx, int sy, int width, int height, byte r, byte g, byte b, byte a)
        {
            for (var y = sy; y < sy + height; y++)
                for (var x = sx; x < sx + width; x++)
                {
                    // For example, pixel (8,8) starts at 8·256 + 8·4 = 2080.
                    var offset = y * 64 * 4 + x * 4;
                    // Bytes go blue first to match the Bgra8 format passed to the encoder.
                    pixels[offset] = b; pixels[offset + 1] = g; pixels[offset + 2] = r; pixels[offset + 3] = a;
                }
        }
        // An 8×8 face at (8,8), a darker band over its top two rows, two 2×1 blue marks on row 11
        // and a 2×1 mark on row 14.
        Fill(8, 8, 8, 8, 155, 90, 55, 255);
        Fill(8, 8, 8, 2, 52, 35, 22, 255);
        Fill(9, 11, 2, 1, 30, 90, 215, 255);
        Fill(13, 11, 2, 1, 30, 90, 215, 255);
        Fill(11, 14, 2, 1, 85, 38, 29, 255);
        // A half-transparent white 2×2 patch at (40,8). The avatar check expects it to be
        // composited over the face.
        Fill(40, 8, 2, 2, 255, 255, 255, 128);
        var avatarPath = Path.Combine(fixtureRoot, "account-avatar.png");
        using (var file = File.Create(avatarPath))
        {
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, file.AsRandomAccessStream());
            // Straight alpha keeps the 128 alpha unpremultiplied in the file.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                64, 64, 96, 96, pixels);
            await encoder.FlushAsync();
        }
        var account = new Account { Name = "Pixel_Player", Uuid = Account.OfflineUuid("Pixel_Player"),
            Kind = Account.AccountKind.Offline, Skin = new Account.OfflineSkin { File = avatarPath }, NeedsLogin = true };
        var chip = new AccountChip(true);
        var pageChip = new AccountChip(false);
        var scene = new StackPanel
        {
            Spacing = 20,
            Padding = new Thickness(28, 48, 28, 24),
            Background = Pages.Ui.Brush("KilnPanel")
        };
        scene.Children.Add(chip);
        scene.Children.Add(pageChip);
        window.ShowDiagnostics(scene);
        // The delay lets the window load the new content before layout is forced, so ActualWidth
        // and ActualHeight are valid.
        await Task.Delay(60);
        scene.UpdateLayout();
        // Single throws when there is no match or more than one, which aborts the run instead of
        // reporting false.
        var name = Descendants(pageChip).OfType<TextBlock>().Single(t => t.Name == "AccountName");
        check("Signed-out account chip retains avatar, label and chevron",
            name.Text == Localization.T("添加账号", "Add account") &&
            Descendants(pageChip).OfType<AccountAvatar>().Single().ActualWidth == 22 &&
            Descendants(pageChip).OfType<FontIcon>().Any(f => f.Name == "AccountChevron"));
        chip.SetAccount(account, true);
        pageChip.SetAccount(account, true);
        // Waits for every avatar's ImageReady task so the image sources are set before the next
        // checks read them.
        await Task.WhenAll(Descendants(chip).OfType<AccountAvatar>().Select(a => a.ImageReady)
            .Concat(Descendants(pageChip).OfType<AccountAvatar>().Select(a => a.ImageReady)));
        scene.UpdateLayout();
        check("Signed-in chip shows a skin face, player name, pin and expired marker",
            Descendants(chip).OfType<Image>().Any(i => i.Source is WriteableBitmap) &&
            Descendants(chip).OfType<TextBlock>().Any(t => t.Text == account.Name) &&
            Descendants(chip).OfType<FontIcon>().Single(f => f.Name == "AccountPinned").Visibility == Visibility.Visible &&
            Descendants(chip).OfType<Border>().Single(b => b.Name == "AccountNeedsLogin").Visibility == Visibility.Visible);
        // Right edges are compared in scene coordinates with a 0.5 tolerance.
        check("Scene and page account chips share 32pt height and right edge",
            chip.ActualHeight == 32 && pageChip.ActualHeight == 32 &&
            Math.Abs(chip.TransformToVisual(scene).TransformPoint(new Windows.Foundation.Point(chip.ActualWidth, 0)).X -
                pageChip.TransformToVisual(scene).TransformPoint(new Windows.Foundation.Point(pageChip.ActualWidth, 0)).X) < 0.5);
        // An alpha of 115 is 45% of 255 (114.75, rounded).
        check("Scene account chip uses original white text and 45 percent black glass",
            chip.Foreground is SolidColorBrush foreground && foreground.Color == Microsoft.UI.Colors.White &&
            chip.Background is SolidColorBrush background && background.Color.A == 115 && background.Color.R == 0 &&
            chip.BorderBrush is SolidColorBrush border && border.Color.A == 36 && chip.CornerRadius.TopLeft == 3);
        // Decodes the written file to 22 pixels. The first pixel is the half-white patch over the
        // dark top band: red 52 + 203·128/255 ≈ 153, green ≈ 145, blue ≈ 138, stored in BGRA
        // order. Byte 920 is the blue byte of pixel 230 (row 10, column 10). It is expected to
        // equal the face fill's blue of 55 exactly.
        var avatarPixels = (await AccountAvatars.Decode(await File.ReadAllBytesAsync(avatarPath), true, 22)).PixelBuffer.ToArray();
        check("Avatar composites the hat and scales pixels without interpolation",
            avatarPixels[0] == 138 && avatarPixels[1] == 145 && avatarPixels[2] == 153 && avatarPixels[3] == 255 && avatarPixels[920] == 55);
        // The one-argument call without NeedsLogin should collapse both markers.
        account.NeedsLogin = false; chip.SetAccount(account);
        check("Account selection clears outdated pin and login markers",
            Descendants(chip).OfType<FontIcon>().Single(f => f.Name == "AccountPinned").Visibility == Visibility.Collapsed &&
            Descendants(chip).OfType<Border>().Single(b => b.Name == "AccountNeedsLogin").Visibility == Visibility.Collapsed);

        // The window size and language are saved here so the finally block can restore them.
        var originalSize = window.AppWindow.Size;
        var originalLanguage = Localizer.Shared.Language;
        try
        {
            account.Name = "A_very_long_player_display_name_for_layout";
            // Three languages times three sizes gives nine header checks.
            foreach (var language in new[] { AppLanguage.ZhHans, AppLanguage.ZhHant, AppLanguage.En })
            {
                foreach (var (width, height) in new[] { (920, 620), (1040, 680), (1200, 800) })
                {
                    Localizer.Shared.Language = language;
                    // The sizes are logical, but Resize takes physical pixels. At a scale of 1.5,
                    // 920×620 becomes 1380×930.
                    var scale = window.Content.XamlRoot.RasterizationScale;
                    window.AppWindow.Resize(new Windows.Graphics.SizeInt32(
                        (int)(width * scale), (int)(height * scale)));
                    // The header is rebuilt after the language changes so its labels use the new
                    // language.
                    var header = Pages.Ui.Header(Localization.T("版本", "Instances"),
                        Pages.Ui.Button(Localization.T("切换文件夹…", "Game folders…"), (_, _) => { }),
                        Pages.Ui.Button(Localization.T("导入…", "Import…"), (_, _) => { }),
                        Pages.Ui.Button(Localization.T("安装新版本", "Install a version"), (_, _) => { }));
                    window.ShowDiagnostics(new Border { Padding = new Thickness(28, 48, 28, 24), Child = header });
                    await Task.Delay(40);
                    window.Content.UpdateLayout();
                    // The header must contain exactly one account chip.
                    var headerChip = Descendants(header).OfType<AccountChip>().Single();
                    headerChip.SetAccount(account, true);
                    header.UpdateLayout();
                    double CenterY (FrameworkElement element) =>
                        element.TransformToVisual(header).TransformPoint(
                            new Windows.Foundation.Point(0, element.ActualHeight / 2)).Y;
                    bool CenteredWithChip (FrameworkElement e) => Math.Abs(CenterY(e) - CenterY(headerChip)) < .5;
                    var row = Descendants(header).OfType<StackPanel>().Single(p => p.Name == "PageHeaderActions").Children
                        .OfType<FrameworkElement>().ToArray();
                    // The chip's right edge should sit flush with the header's width.
                    var rightEdge = headerChip.TransformToVisual(header).TransformPoint(new Windows.Foundation.Point(headerChip.ActualWidth, 0)).X;
                    var avatar = Descendants(headerChip).OfType<AccountAvatar>().Single();
                    var headerName = Descendants(headerChip).OfType<TextBlock>().Single(t => t.Name == "AccountName");
                    check($"Version header keeps actions, avatar and ID on one row at {width}x{height} ({language})",
                        row.All(CenteredWithChip) && Math.Abs(rightEdge - header.ActualWidth) < .5 &&
                        Math.Abs(CenterY(avatar) - CenterY(headerName)) < .5 && headerChip.ActualHeight == 32);
                }
            }
        }
        finally
        {
            // Restoring here also runs when a check throws partway through the loop.
            Localizer.Shared.Language = originalLanguage;
            window.AppWindow.Resize(originalSize);
        }
    }

    /// <summary>
    /// Walks the visual tree lazily in depth-first pre-order, yielding each child before its own
    /// descendants. The parent itself is not included.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants (DependencyObject parent)
    {
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }
}
