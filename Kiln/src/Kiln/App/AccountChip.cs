/*
 * Shows a button with the account that the selected instance will use. It draws an avatar, the
 * account name, a pin mark, a red needs-login dot and a chevron. Clicking it asks
 * MainWindow.Current to open the account list. When bound to the store, the chip subscribes to its
 * window's AccountsUpdated while loaded and re-resolves the account on each update. AccountAvatar
 * clears its image on every Update and then loads the new head asynchronously. A revision counter
 * drops any load that finishes after a newer Update or after the control unloads.
 */
using System.Linq;
using System.Threading.Tasks;
using Kiln.App.Pages;
using Kiln.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PointerEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;

namespace Kiln.App;

/// <summary>账号按钮，显示当前版本要用的账号。</summary>
internal sealed class AccountChip : Button
{
    /// <summary>
    /// When true, the chip uses white text, a translucent black background and a 1-pixel light
    /// border so it stays readable over an image.
    /// </summary>
    private readonly bool _onImage;
    private readonly AccountAvatar _avatar = new(22);
    /// <summary>
    /// The name takes the star column, so a long name is cut with an ellipsis once the chip reaches
    /// MaxWidth 270.
    /// </summary>
    private readonly TextBlock _name = new()
    {
        Name = "AccountName",
        FontSize = 12.5,
        FontWeight = FontWeights.Medium,
        MaxLines = 1,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly FontIcon _pin = new()
    {
        Name = "AccountPinned",
        Glyph = "\uE718",
        FontSize = 9,
        Opacity = 0.75,
    };
    private readonly FontIcon _chevron = new()
    {
        Name = "AccountChevron",
        Glyph = "\uE70D",
        FontSize = 9,
        Opacity = 0.7,
    };
    /// <summary>
    /// Small red dot, shown only when the account's NeedsLogin is true.
    /// </summary>
    private readonly Border _expired = new()
    {
        Name = "AccountNeedsLogin",
        Width = 6,
        Height = 6,
        Background = new SolidColorBrush(ColorHelper.FromArgb(255, 197, 58, 48)),
    };
    /// <summary>
    /// The window whose AccountsUpdated was subscribed on Loaded, kept so Unloaded detaches from
    /// that same window even if MainWindow.Current has changed since.
    /// </summary>
    private MainWindow? _owner;
    /// <summary>
    /// Pointer state is tracked by hand because ApplyColors sets Background directly on every
    /// change.
    /// </summary>
    private bool _hover, _pressed;

    internal AccountChip(bool onImage = false, bool bindToStore = true)
    {
        _onImage = onImage;
        Name = "AccountChip";
        Style = (Style)Application.Current.Resources["KilnAccountButton"];
        Height = 32; MinHeight = 0; MinWidth = 0; MaxWidth = 270;
        Padding = new Thickness(5, 0, 9, 0); CornerRadius = new CornerRadius(3);
        BorderThickness = new Thickness(onImage ? 1 : 0);
        BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(36, 255, 255, 255));
        HorizontalAlignment = HorizontalAlignment.Right; VerticalAlignment = VerticalAlignment.Center;

        // Three columns: the avatar at auto width, the name in the remaining width, and the marks
        // at auto width.
        Grid content = new() { ColumnSpacing = 8 };
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.Children.Add(_avatar);
        Grid.SetColumn(_name, 1); content.Children.Add(_name);
        StackPanel marks = new()
        { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        marks.Children.Add(_pin); marks.Children.Add(_expired); marks.Children.Add(_chevron);
        Grid.SetColumn(marks, 2); content.Children.Add(marks);
        Content = content;
        ToolTipService.SetToolTip(_pin, Localization.T("该版本固定使用此账号", "This instance always uses this account"));
        ToolTipService.SetToolTip(_expired, Localization.T("需要重新登录", "Needs to sign in again"));

        Click += (_, _) => MainWindow.Current?.ShowAccounts(this);
        PointerEntered += (_, _) => { _hover = true; ApplyColors(); };
        // Leaving the chip also clears the pressed flag, so a press dragged off it does not stay
        // dark.
        PointerExited += (_, _) => { _hover = _pressed = false; ApplyColors(); };
        PointerPressed += (_, _) => { _pressed = true; ApplyColors(); };
        PointerReleased += (_, _) => { _pressed = false; ApplyColors(); };
        // Theme brushes from Ui.Brush are looked up again whenever the theme changes.
        ActualThemeChanged += (_, _) => ApplyColors();
        // Refreshes on every load, because accounts may have changed while the chip was unloaded
        // and not subscribed.
        Loaded += (_, _) => { if (bindToStore) { _owner = MainWindow.Current; if (_owner is not null) _owner.AccountsUpdated += Refresh; Refresh(); } };
        Unloaded += (_, _) =>
        {
            if (_owner is not null) _owner.AccountsUpdated -= Refresh;
            _owner = null;
        };
        // An unbound chip never reads the store and shows "Add account" with no pin until
        // SetAccount is called.
        if (bindToStore) Refresh();
        else SetAccount(null, false);
    }

    /// <summary>重新读取当前所选版本要用的账号。</summary>
    internal void Refresh()
    {
        // Rescans the Minecraft folder on each call and matches by name; if no instance matches,
        // null falls through to the store's selected account.
        McInstance? instance = InstanceScanner.Scan(LauncherSettings.Shared.MinecraftFolder)
            .FirstOrDefault(i => i.Name == LauncherSettings.Shared.SelectedInstance);
        Refresh(instance);
    }

    internal void Refresh(McInstance? instance)
    {
        AccountStore store = AccountStore.Shared;
        // The account shown comes from AccountFor, but the pin shows only when the instance's own
        // Setup.Account id still resolves through AccountById.
        SetAccount(instance is null ? store.Selected : store.AccountFor(instance.Setup),
            instance is not null && store.AccountById(instance.Setup.Account) is not null);
    }

    internal void SetAccount(Account? account, bool pinned = false)
    {
        // A null account turns the chip into an "Add account" prompt.
        _name.Text = account?.Name ?? Localization.T("添加账号", "Add account");
        _pin.Visibility = pinned ? Visibility.Visible : Visibility.Collapsed;
        _expired.Visibility = account?.NeedsLogin == true ? Visibility.Visible : Visibility.Collapsed;
        // The automation name and the tooltip follow the visible label.
        AutomationProperties.SetName(this, _name.Text); ToolTipService.SetToolTip(this, _name.Text);
        _avatar.Update(account);
        ApplyColors();
    }

    private void ApplyColors()
    {
        Foreground = _onImage ? new SolidColorBrush(Colors.White) : Ui.Brush("KilnText");
        _name.Foreground = _pin.Foreground = _chevron.Foreground = Foreground;
        // Over an image, hover changes nothing: black alpha is 115 at rest and 145 while pressed.
        // Otherwise, KilnHover is used while hovered or pressed, and transparent otherwise.
        Background = _onImage
            ? new SolidColorBrush(ColorHelper.FromArgb((byte)(_pressed ? 145 : 115), 0, 0, 0))
            : _hover || _pressed ? Ui.Brush("KilnHover") : new SolidColorBrush(Colors.Transparent);
    }
}

/// <summary>账号头像；加载完成前显示占位图标。</summary>
internal sealed class AccountAvatar : UserControl
{
    /// <summary>最近一次 Update 的加载任务。</summary>
    internal Task ImageReady { get; private set; } = Task.CompletedTask;
    private readonly Image _image;
    private readonly FontIcon _placeholder;
    private readonly Border _frame = new();
    private int _revision;   // 防止过期的加载覆盖新头像

    internal AccountAvatar(int size)
    {
        Name = "AccountAvatar";
        Width = Height = size;
        // Translucent grey fill behind the placeholder until a head image arrives.
        _frame.Background = new SolidColorBrush(ColorHelper.FromArgb(89, 128, 128, 128));
        Grid frame = new();
        _placeholder = new FontIcon
        {
            Glyph = "\uE77B",
            FontSize = 11,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(204, 255, 255, 255)),
        };
        frame.Children.Add(_placeholder);
        // Added after the placeholder so the image draws on top of it, filling the whole frame.
        _image = new Image { Stretch = Stretch.Fill };
        frame.Children.Add(_image);
        _frame.Child = frame;
        Content = _frame;
        // Bumping the revision on unload makes any pending load discard its result.
        Unloaded += (_, _) => _revision++;
    }

    internal void Update(Account? account)
    {
        // 先清旧头像，加载完成前不显示上一个账号的图
        _image.Source = null;
        _placeholder.Visibility = Visibility.Visible;
        _frame.Background = new SolidColorBrush(ColorHelper.FromArgb(89, 128, 128, 128));
        // Example: Update(A) takes revision 1 and Update(B) takes revision 2. When A's load
        // finishes, 1 != 2, so A's head is never shown.
        int revision = ++_revision;
        async Task Loading()
        {
            // Any failure is swallowed, leaving the placeholder visible and ImageReady completed
            // without a fault.
            try
            {
                // The head is requested at the avatar's pixel width, for example 22 for the chip.
                // A null account skips loading and keeps the placeholder.
                WriteableBitmap? head = account is null ? null : await AccountAvatars.Get(account, (int)Width);
                if (revision != _revision) return;
                _image.Source = head;
                if (head is not null)
                {
                    _placeholder.Visibility = Visibility.Collapsed;
                    _frame.Background = new SolidColorBrush(Colors.Transparent);
                }
            }
            catch { }
        }
        // The local function runs synchronously up to its first await, so ImageReady always holds
        // the most recent load.
        ImageReady = Loading();
    }
}
