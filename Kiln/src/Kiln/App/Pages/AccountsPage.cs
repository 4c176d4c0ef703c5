/*
 * Builds the account management panel: a list of stored accounts with per-account menus, quick
 * skin and profile actions for the account in effect, an offline-name form, and Microsoft
 * device-code and third-party credential sign-in flows. Every change goes through
 * AccountStore.Shared, after which Reload rebuilds the list and quick actions from scratch and
 * MainWindow.Current.AccountChanged is called. Reload runs on Loaded and after each mutation
 * rather than editing single rows. The two sign-in flows share the _signingIn flag so only one
 * runs at a time, and each first closes the accounts flyout or sheet with CloseAccountsAsync
 * before showing its modal dialog on the main window's root.
 */
using Kiln.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Diagnostics;

namespace Kiln.App.Pages;

public sealed class AccountsPage : Page
{
    /// <summary>
    /// Shared by AddMicrosoft and AddYggdrasil: while it is true, a further sign-in request returns
    /// at once instead of opening a second dialog, and each flow clears it in its finally block.
    /// </summary>
    bool _signingIn;
    /// <summary>
    /// Refilled by Reload with one row per stored account, or with a single no-accounts line when
    /// the store is empty.
    /// </summary>
    readonly StackPanel _list = new StackPanel { Spacing = 0 };
    /// <summary>
    /// Holds the skin and profile shortcuts for the account in effect; Reload collapses it when
    /// nothing was added.
    /// </summary>
    readonly FlowRow _quickActions = new FlowRow { Spacing = 14 };
    /// <summary>
    /// Dialogs are hosted on the main window's content root rather than on this page, since the
    /// flows close the accounts flyout or sheet before showing them.
    /// </summary>
    XamlRoot DialogRoot => MainWindow.Current.Content.XamlRoot;

    static string T(string zh, string en) => Localization.T(zh, en);

    /// <summary>
    /// With compact set, the heading is left out and the scroll area is capped at 500 pixels high;
    /// otherwise its height is unbounded.
    /// </summary>
    public AccountsPage(bool compact = false)
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;

        var name = new TextBox { PlaceholderText = T("玩家名称", "Player name") };
        name.MinWidth = 0;
        name.Height = 30;
        name.MinHeight = 30;
        name.VerticalContentAlignment = VerticalAlignment.Center;
        var warning = Ui.Text("", 11);
        warning.Visibility = Visibility.Collapsed;
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(name);
        // Trims and validates the name; a non-null reason from ValidateOffline is shown under the
        // field and nothing is stored. On success the field and warning are cleared, the list is
        // rebuilt and the window is notified.
        void AddOffline()
        {
            var value = name.Text.Trim();
            var reason = AccountStore.ValidateOffline(value);
            if (reason != null) { warning.Text = reason; warning.Visibility = Visibility.Visible; return; }
            AccountStore.Shared.AddOffline(value);
            name.Text = ""; warning.Text = ""; warning.Visibility = Visibility.Collapsed;
            Reload();
            MainWindow.Current.AccountChanged();
        }
        var add = ActionButton(T("确定", "OK"), (_, _) => AddOffline());
        add.Width = 64;
        // Starts disabled because the field is empty; the TextChanged handler enables it once the
        // trimmed text is non-empty.
        add.IsEnabled = false;
        Grid.SetColumn(add, 1);
        row.Children.Add(add);
        name.KeyDown += (_, e) =>
        {
            // Enter calls AddOffline directly, regardless of the button's enabled state, and
            // marking it handled stops the key event from routing further.
            if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; AddOffline(); }
        };
        // The length hint counts the untrimmed text and is only advisory: a 17-character name
        // shows the warning but can still be submitted, leaving ValidateOffline to decide. The
        // button uses the trimmed length, so input of only spaces keeps it disabled.
        name.TextChanged += (_, _) => { add.IsEnabled = name.Text.Trim().Length > 0; warning.Text = name.Text.Length > 16 ? T("1.20.3 起名称最多 16 个字符", "Since 1.20.3 names are limited to 16 characters") : ""; warning.Visibility = warning.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; };

        var strategies = new Grid { ColumnSpacing = 8 };
        // A 3:2 split gives the Microsoft button three fifths of the row and the third-party
        // button two fifths.
        strategies.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        strategies.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        var microsoft = ActionButton(T("微软账号登录", "Sign in with Microsoft"), async (_, _) => await AddMicrosoft());
        microsoft.Background = Ui.Brush("KilnAccent");
        microsoft.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        var yggdrasil = ActionButton(T("外置登录", "Third-party"), async (_, _) => await AddYggdrasil());
        Grid.SetColumn(yggdrasil, 1);
        strategies.Children.Add(microsoft);
        strategies.Children.Add(yggdrasil);

        var buy = ActionButton(T("购买 Minecraft", "Buy Minecraft"), async (_, _) =>
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.minecraft.net/store/minecraft-java-bedrock-edition-pc")));
        buy.Style = (Style)Application.Current.Resources["KilnNavigationButton"];
        buy.Foreground = Ui.Brush("KilnAccent");
        buy.Padding = new Thickness(0);
        buy.HorizontalAlignment = HorizontalAlignment.Left;
        buy.Height = 24;
        buy.MinHeight = 24;

        var stack = Ui.Col(
            _list,
            _quickActions,
            new Border { Height = 1, Background = Ui.Brush("KilnStroke") },
            Ui.Text(T("添加离线账号", "Add offline account"), 12, FontWeights.SemiBold),
            row, warning,
            new Border { Height = 1, Background = Ui.Brush("KilnStroke") },
            strategies,
            buy);
        stack.Spacing = 12;
        if (!compact) stack.Children.Insert(0, Ui.Text(T("账号", "Accounts"), 21, FontWeights.Bold));

        var scrolls = new ScrollViewer();
        scrolls.Content = stack;
        scrolls.MaxHeight = compact ? 500 : double.PositiveInfinity;
        scrolls.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // With horizontal scrolling off, content is held to the viewer width, so long labels trim
        // with an ellipsis instead of widening the panel.
        scrolls.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scrolls.HorizontalScrollMode = ScrollMode.Disabled;
        Content = scrolls;
        // The list is first filled when the page loads, so store and instance state are read at
        // display time rather than at construction.
        Loaded += (_, _) => Reload();
    }

    /// <summary>
    /// Replaces the button content with a single-line TextBlock so a long localized title is cut
    /// with an ellipsis instead of wrapping inside the 30-pixel-high button.
    /// </summary>
    static Button ActionButton(string title, RoutedEventHandler action)
    {
        var button = Ui.Button(title, action);
        button.MinWidth = 0;
        button.Height = 30;
        button.Padding = new Thickness(10, 3, 10, 3);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Content = new TextBlock { Text = title, FontSize = 12, TextWrapping = TextWrapping.NoWrap, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis };
        return button;
    }

    void Reload()
    {
        // Everything below is rebuilt from the store on each call; the old rows and their handlers
        // go away with the cleared children.
        _list.Children.Clear();
        var store = AccountStore.Shared;
        _quickActions.Children.Clear();
        // Looks only in the main game folder for the instance whose name matches the selected
        // instance; null when none matches.
        var active = InstanceScanner.Scan(LauncherSettings.Shared.MinecraftFolder).FirstOrDefault(i => i.Name == LauncherSettings.Shared.SelectedInstance);
        // The account in effect is the one the selected instance's setup resolves to through
        // AccountFor, otherwise the store's selection. Quick actions target it while the row
        // highlight follows store.Selected, so the two can differ.
        var effective = active != null ? store.AccountFor(active.Setup) : store.Selected;
        if (effective != null)
        {
            var skin = ActionButton(T("更换皮肤", "Change skin"), async (_, _) =>
            {
                // close the accounts flyout / sheet so the editor is not stuck
                // behind it
                var root = DialogRoot;
                await MainWindow.Current.CloseAccountsAsync();
                await SkinEditor.Show(root, effective);
            });
            skin.Style = (Style)Application.Current.Resources["KilnNavigationButton"];
            skin.Foreground = Ui.Brush("KilnAccent");
            skin.Padding = new Thickness(0);
            skin.HorizontalAlignment = HorizontalAlignment.Left;
            _quickActions.Children.Add(skin);
            // Profile and name editing is offered only for Microsoft accounts.
            if (effective.Kind == Account.AccountKind.Microsoft)
            {
                var profile = ActionButton(T("正版档案与改名", "Profile & name"), async (_, _) =>
                {
                    var root = DialogRoot;
                    await MainWindow.Current.CloseAccountsAsync();
                    await ProfileEditor.Show(root, effective);
                });
                profile.Style = (Style)Application.Current.Resources["KilnNavigationButton"];
                profile.Foreground = Ui.Brush("KilnAccent");
                profile.Padding = new Thickness(0);
                _quickActions.Children.Add(profile);
            }
        }
        _quickActions.Visibility = _quickActions.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var account in store.Accounts)
        {
            // The second line is the type text, with a re-sign-in note only when NeedsLogin is
            // exactly true; null counts as not needing it.
            var card = Ui.Col(Ui.Text(account.Name, 13, FontWeights.SemiBold), Ui.Text(account.TypeText + (account.NeedsLogin == true ? T(" · 需要重新登录", " · Needs to sign in again") : ""), 11.5));
            card.Spacing = 2;
            // Highlights the row whose Id matches the store's selected account; with no selection
            // no row is highlighted.
            var body = new Grid { ColumnSpacing = 8, Padding = new Thickness(8, 7, 8, 7), Background = account.Id == store.Selected?.Id ? Ui.Brush("KilnPanelSecondary") : null };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var avatar = new AccountAvatar(32);
            avatar.Update(account);
            var identity = Ui.Row(avatar, card);
            identity.Spacing = 10;
            var select = new Button { Content = identity, HorizontalContentAlignment = HorizontalAlignment.Left, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0) };
            select.Style = (Style)Application.Current.Resources["KilnNavigationButton"];
            select.Click += async (_, _) =>
            {
                // Usable accounts are selected immediately. Selecting an account that
                // needs to sign in again starts the authentication or account repair
                // flow so the user does not end up with a selected account that
                // launch validation then rejects.
                if (account.NeedsLogin == true)
                {
                    if (account.Kind == Account.AccountKind.Microsoft) await AddMicrosoft();
                    else await AddYggdrasil(account);
                }
                else { store.Select(account); Reload(); MainWindow.Current.AccountChanged(); }
            };
            body.Children.Add(select);

            var actions = new Button { Content = "···", Padding = new(6, 2, 6, 2) };
            Grid.SetColumn(actions, 1);
            body.Children.Add(actions);
            var menu = new MenuFlyout();
            // Each menu item first closes the accounts flyout or sheet and then runs its work; an
            // exception from either is caught and shown in an error dialog instead of escaping the
            // async click handler.
            void Add(string title, Func<Task> work) { var item = new MenuFlyoutItem { Text = title }; item.Click += async (_, _) => { try { await MainWindow.Current.CloseAccountsAsync(); await work(); } catch (Exception ex) { await Ui.ShowError(DialogRoot, ex); } }; menu.Items.Add(item); }
            Add(T("皮肤…", "Skin…"), () => SkinEditor.Show(DialogRoot, account));
            if (account.Kind == Account.AccountKind.Microsoft) Add(T("正版档案与改名…", "Profile & name…"), () => ProfileEditor.Show(DialogRoot, account));
            // Offline accounts get Rename; every other kind gets Sign in again, which sends
            // Microsoft accounts to the device-code flow and others to the third-party form
            // prefilled from the account.
            if (account.Kind == Account.AccountKind.Offline) Add(T("修改名称…", "Rename…"), async () =>
            {
                var result = await Ui.Prompt(DialogRoot, T("修改离线名称", "Rename offline account"), T("玩家名称", "Player name"), account.Name);
                if (!result.ok) return;
                var reason = AccountStore.ValidateOffline(result.value);
                // Validation failures and duplicate names are thrown as LauncherException, which
                // the menu wrapper turns into an error dialog.
                if (reason != null) throw new LauncherException(reason);
                // RenameOffline returns null when another offline account already has the name.
                var renamed = store.RenameOffline(account, result.value) ?? throw new LauncherException(T("已经有同名离线账号", "An offline account already has this name"));
                // A renamed account has another deterministic UUID. Without this update,
                // instances pinned to the old account would point at a missing entry.
                var folders = new[] { LauncherSettings.Shared.MinecraftFolder }.Concat(LauncherSettings.Shared.ExtraFolders).Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var folder in folders)
                    foreach (var instance in InstanceScanner.Scan(folder))
                    {
                        var setup = instance.Setup;
                        // Only setups pinned to the old Id are rewritten and saved; unpinned
                        // instances stay as they are.
                        if (setup.Account == account.Id) { setup.Account = renamed.Id; LauncherSettings.Shared.SaveInstanceSetup(setup, instance.Dir); }
                    }
                Reload(); MainWindow.Current.AccountChanged();
            });
            else Add(T("重新登录…", "Sign in again…"), async () => { if (account.Kind == Account.AccountKind.Microsoft) await AddMicrosoft(); else await AddYggdrasil(account); });
            // Pinning applies only to the selected instance found in the main game folder.
            var selected = InstanceScanner.Scan(LauncherSettings.Shared.MinecraftFolder).FirstOrDefault(i => i.Name == LauncherSettings.Shared.SelectedInstance);
            // Toggles the pin: if the setup already names this account it is cleared to null,
            // otherwise this account's Id replaces whatever was pinned. The setup is saved to the
            // instance folder, but the list is not rebuilt.
            if (selected != null) Add(selected.Setup.Account == account.Id ? T("取消固定给此版本", "Unpin from this instance") : T("固定给此版本使用", "Pin to this instance"), () => { var setup = selected.Setup; setup.Account = setup.Account == account.Id ? null : account.Id; LauncherSettings.Shared.SaveInstanceSetup(setup, selected.Dir); MainWindow.Current.AccountChanged(); return Task.CompletedTask; });
            Add(T("复制 UUID", "Copy UUID"), () => { var data = new Windows.ApplicationModel.DataTransfer.DataPackage(); data.SetText(account.Uuid); Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data); return Task.CompletedTask; });
            // Move shifts the account by one place, -1 toward the top and 1 toward the bottom;
            // what happens at either end is left to AccountStore.
            Add(T("上移", "Move up"), () => { store.Move(account, -1); Reload(); return Task.CompletedTask; });
            Add(T("下移", "Move down"), () => { store.Move(account, 1); Reload(); return Task.CompletedTask; });
            Add(T("删除…", "Remove…"), async () =>
            {
                // Nothing is removed unless the primary button is chosen; closing or cancelling
                // leaves the store unchanged.
                var yes = await new KilnDialog { XamlRoot = DialogRoot, Title = T("删除账号", "Remove account"), Content = $"{account.Name}（{account.TypeText}）", PrimaryButtonText = T("删除", "Remove"), CloseButtonText = T("取消", "Cancel") }.ShowAsync();
                if (yes == ContentDialogResult.Primary) { store.Remove(account); Reload(); MainWindow.Current.AccountChanged(); }
            });
            actions.Flyout = menu;
            _list.Children.Add(body);
        }
        if (store.Accounts.Count == 0) _list.Children.Add(Ui.Text(T("还没有账号。", "No accounts yet."), 12));
    }

    /// <summary>
    /// Runs the device-code sign-in by racing the dialog against the Login task with Task.WhenAny.
    /// If the dialog finishes first, the user closed it, so the request is cancelled and its
    /// outcome only logged; if Login finishes first, the account is stored and the dialog hidden.
    /// </summary>
    async Task AddMicrosoft()
    {
        if (_signingIn) return;
        _signingIn = true;
        var parent = MainWindow.Current;
        var root = parent.Content.XamlRoot;
        KilnDialog? dialog = null;
        Task<ContentDialogResult>? shown = null;
        // One source ties the flow together: dialog Closing, the dialog-first branch and the
        // finally block all cancel it, and both timeout sources in Login are linked to it.
        using var cancellation = new CancellationTokenSource();
        try
        {
            // The account picker is a flyout or a bottom sheet; close it so the
            // modal sign-in dialog can appear above it.
            await parent.CloseAccountsAsync();
            MicrosoftAuth.DeviceCode? device = null;
            var code = Ui.Text("···", 32, FontWeights.Bold);
            var address = Ui.Text("", 12);
            var open = ActionButton(T("打开登录网页", "Open sign-in page"), async (_, _) =>
            {
                if (device != null) await Windows.System.Launcher.LaunchUriAsync(new Uri(device.VerificationUri));
            });
            var copy = ActionButton(T("复制代码", "Copy code"), (_, _) =>
            {
                if (device == null) return;
                var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
                data.SetText(device.UserCode);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
            });
            // Open and Copy stay disabled until a device code arrives, and their handlers also
            // ignore clicks while device is null.
            open.IsEnabled = copy.IsEnabled = false;
            var buttons = new Grid { ColumnSpacing = 8 };
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.Children.Add(open); Grid.SetColumn(copy, 1); buttons.Children.Add(copy);

            // The dialog shows the stage it is on plus how long that stage is
            // taking. No indeterminate spinner: a bounded request timeout and
            // cancellation remain available without leaving the UI ambiguous.
            string stage = T("正在获取登录代码…", "Requesting sign-in code…");
            var stageTime = Stopwatch.StartNew();
            var status = Ui.Text(stage, 12);
            // Sets the visible stage, restarts its clock and logs it; it is passed to
            // MicrosoftAuth.Minecraft so later steps report their own progress.
            void SetStage(string value)
            {
                stage = value;
                stageTime.Restart();
                status.Text = value;
                Log.log("[Auth] " + value);
            }

            var timer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each second the status shows the stage plus the whole seconds spent in it; after 7.4
            // s of waiting it reads "Waiting for browser sign-in… (7s)".
            timer.Tick += (_, _) => status.Text = stage + T($"（{stageTime.Elapsed.TotalSeconds:0} 秒）", $" ({stageTime.Elapsed.TotalSeconds:0}s)");

            // Closing the dialog must cancel the request as well, so the sign-in
            // does not keep waiting for the device-code approval in the background.
            dialog = new KilnDialog
            {
                XamlRoot = root,
                Title = T("微软账号登录", "Sign in with Microsoft"),
                Content = Ui.Col(code, address, buttons, status),
                CloseButtonText = T("取消", "Cancel"),
            };
            dialog.Closing += () => { cancellation.Cancel(); timer.Stop(); };
            // ShowAsync is started but not awaited, so Login runs while the dialog is open and
            // shown completes when it closes.
            shown = dialog.ShowAsync();
            timer.Start();
            async Task<MicrosoftAuth.Result> Login()
            {
                // The initial connection must not share the approval timeout:
                // after DNS/TCP/TLS stalls the launcher must recover and ask to retry.
                // These stages also have narrower bounded HTTP timeouts; this is the
                // overall request watchdog.
                using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                // A 25-second watchdog covers only obtaining the code; being linked, a user cancel
                // still reaches the request.
                connect.CancelAfter(TimeSpan.FromSeconds(25));
                // The when filter separates the two cancel sources: only the watchdog firing while
                // the user's token is still live becomes a retryable timeout error, and a user
                // cancel passes through as OperationCanceledException.
                try { device = await MicrosoftAuth.RequestDeviceCode(connect.Token); }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new LauncherException(T("获取微软登录代码超时，请检查网络后重试。", "Requesting a Microsoft sign-in code timed out. Check the network and retry.")); }
                // Stops before filling in the dialog if it was closed while the code request was
                // finishing.
                cancellation.Token.ThrowIfCancellationRequested();
                code.Text = device.UserCode; address.Text = device.VerificationUri;
                open.IsEnabled = copy.IsEnabled = true;
                SetStage(T("等待浏览器完成登录…", "Waiting for browser sign-in…"));
                // Polling uses only the user's token, so approval in the browser can take as long
                // as the dialog stays open.
                var (access, refresh) = await MicrosoftAuth.Poll(device, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // A request-level timeout preserves the latest stage. This deliberately
                // catches only service requests; user cancellation is handled below.
                using var services = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                // A separate 90-second budget covers the service exchange after approval.
                services.CancelAfter(TimeSpan.FromSeconds(90));
                // A timeout here is reported with the last stage set by SetStage, telling the user
                // which step stalled.
                try { return await MicrosoftAuth.Minecraft(access, refresh, services.Token, SetStage); }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new LauncherException(T(stage + "\n连接超时，请检查 Xbox Live / Minecraft 服务的网络连接后重试。", stage + "\nThe connection timed out. Check connectivity to Xbox Live / Minecraft services and retry.")); }
            }

            var login = Login();
            var completed = await Task.WhenAny(shown, login);
            // The dialog finishing first means the user closed it: the request is cancelled and
            // awaited so it ends before the flag is cleared, with a cancel ignored and any other
            // failure only logged.
            if (completed == shown)
            {
                cancellation.Cancel();
                await shown;
                try { await login; } catch (OperationCanceledException) { } catch (Exception ex) { Log.log("[Auth] Cancelled sign-in: " + ex.Friendly()); }
            }
            else
            {
                var result = await login;
                // A close can race with the network response. A cancelled dialog must
                // never mutate the account store.
                cancellation.Token.ThrowIfCancellationRequested();
                // Stores name, UUID, refresh token, access token and expiry; only after this is
                // the dialog hidden.
                AccountStore.Shared.AddMicrosoft((result.Name, result.Uuid), result.RefreshToken, result.AccessToken, result.Expires);
                dialog.Hide();
                await shown;
                Reload();
                MainWindow.Current.AccountChanged();
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Closing the chooser or the temporary sign-in dialog is not an error.
        }
        catch (Exception error)
        {
            // Other failures close the sign-in dialog and wait for it to finish before the error
            // dialog is shown.
            dialog?.Hide();
            if (shown != null) await shown;
            await Ui.ShowError(root, error);
        }
        finally
        {
            // Repeated on every path, so the flag is cleared only after the dialog task has
            // completed and a new sign-in cannot start while this dialog is up.
            cancellation.Cancel();
            dialog?.Hide();
            if (shown != null) await shown;
            _signingIn = false;
        }
    }

    /// <summary>
    /// existing is the account being repaired, or null to add a new one. Failures in closing the
    /// chooser or showing the form reach the error dialog here, while sign-in failures are reported
    /// inside the form.
    /// </summary>
    async Task AddYggdrasil(Account? existing = null)
    {
        if (_signingIn) return;
        _signingIn = true;
        try
        {
            // A repair action is invoked from the nested account flyout. Closing that
            // popup does not reliably dismiss the parent chooser, so close it before
            // showing the credential dialog.
            await MainWindow.Current.CloseAccountsAsync();
            await AddYggdrasilCore(existing);
        }
        catch (Exception error)
        {
            await Ui.ShowError(DialogRoot, error);
        }
        finally { _signingIn = false; }
    }

    /// <summary>
    /// Shows the credential form in a loop: a failure writes its message into the status line and
    /// reopens the same form with the entered values kept, while cancelling the form or the profile
    /// picker ends without storing anything.
    /// </summary>
    async Task AddYggdrasilCore(Account? existing)
    {
        // A repair prefills the account's server and login name; a new login starts with the first
        // preset URL and an empty name. The password is never prefilled.
        var server = new TextBox { Text = existing?.Server ?? Yggdrasil.Presets[0].Url, Header = T("认证服务器", "Authentication server") };
        var username = new TextBox { Text = existing?.LoginName ?? "", Header = T("邮箱 / 用户名", "Email / username") };
        var password = new PasswordBox { Header = T("密码（不保存）", "Password (not saved)") };
        var presets = new ComboBox { PlaceholderText = T("常用服务器", "Common servers") };
        foreach (var (name, url) in Yggdrasil.Presets) presets.Items.Add(url);
        // Choosing a preset only copies its URL into the server box, which stays editable.
        presets.SelectionChanged += (_, _) => { if (presets.SelectedItem is string value) server.Text = value; };
        var status = Ui.Text("", 11.5);
        var form = Ui.Col(presets, server, username, password, status);
        while (true)
        {
            // A new dialog is made each round because the previous one has closed; the same form
            // controls are reused as its content.
            var dialog = new KilnDialog { XamlRoot = DialogRoot, Title = T("外置登录", "Third-party login"), Content = form, PrimaryButtonText = T("登录", "Sign in"), CloseButtonText = T("取消", "Cancel") };
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
            try
            {
                var (root, meta) = await Yggdrasil.Resolve(server.Text.Trim());
                var session = await Yggdrasil.Authenticate(root, username.Text.Trim(), password.Password);
                var profile = session.Selected;
                // The picker appears only when the server chose no profile and more than one
                // exists; with exactly one, the fallback below takes it.
                if (profile == null && session.Profiles.Count > 1)
                {
                    var list = new ListView();
                    foreach (var item in session.Profiles) list.Items.Add(item.Name);
                    list.SelectedIndex = 0;
                    var pick = new KilnDialog { XamlRoot = DialogRoot, Title = T("选择角色", "Choose a profile"), Content = list, PrimaryButtonText = T("确定", "OK"), CloseButtonText = T("取消", "Cancel") };
                    // Cancelling the picker leaves the loop entirely, so the form is not shown
                    // again.
                    if (await pick.ShowAsync() != ContentDialogResult.Primary) break;
                    profile = session.Profiles[list.SelectedIndex];
                    // The token from authenticate is bound to no profile; refreshing with the pick
                    // binds it to the chosen one.
                    session = await Yggdrasil.Refresh(root, session.AccessToken, session.ClientToken, profile);
                }
                // With no server choice, the first profile is used if any exists; having none
                // raises an error that the catch shows in the form.
                profile ??= session.Profiles.FirstOrDefault();
                if (profile == null) throw new LauncherException(T("这个账号没有角色", "This account has no profile"));
                // Saves the server root, a display name built from the metadata, the login name,
                // the chosen profile and the session tokens; the password is not passed.
                AccountStore.Shared.AddYggdrasil(root, Yggdrasil.ServerName(meta, root), username.Text.Trim(), profile, session.AccessToken, session.ClientToken);
                password.Password = "";
                Reload();
                MainWindow.Current.AccountChanged();
            }
            catch (Exception error) { status.Text = error.Friendly(); continue; }
            // Reached only after a successful save, since a failure continues the loop instead.
            break;
        }
    }
}
