/*
 * Runs a modal skin editor for one account, with two branches. For a Microsoft account it reads
 * the remote profile with an access token, then uploads the skin and sets the cape. For other
 * accounts it stores a default, local-file or premium-name skin choice on the account. The local
 * closures and the library buttons share the captured variables local, token, original and
 * profile, so choosing a file, a library entry or a premium name changes what Apply will use. The
 * dialog is shown again until the user cancels or an apply succeeds, and each failure is written
 * to the status line.
 */
using System.IO;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Kiln.Core;
using Windows.Storage;

namespace Kiln.App.Pages;

internal static class SkinEditor
{
    /// <summary>
    /// Each visible string passes a Chinese and English pair to Localization.T.
    /// </summary>
    static string T(string zh, string en) => Localization.T(zh, en);

    public static async Task Show(XamlRoot root, Account account)
    {
        bool microsoft = account.Kind == Account.AccountKind.Microsoft;
        // Index 0 is the default skin, 1 a local file and 2 a premium name. The start index
        // favours Premium, then File, then 0. The change callback is empty, so the index is only
        // read on Apply.
        ComboBox mode = Ui.Combo([T("默认皮肤", "Default skin"), T("本地皮肤", "Local skin"), T("正版玩家皮肤", "Premium player's skin")],
                                 account.Skin?.Premium != null ? 2 : account.Skin?.File != null ? 1 : 0, _ => { });
        ToggleSwitch model = Ui.Toggle(account.Skin?.Slim ?? false, "Alex", "Steve", _ => { });
        TextBox player = new() { PlaceholderText = T("正版玩家名称", "Premium player name"), Text = account.Skin?.Premium ?? "", MinWidth = 0 };
        Image preview = new() { Width = 96, Height = 192, HorizontalAlignment = HorizontalAlignment.Left };
        TextBlock status = Ui.Text("", 11.5);
        FlowRow library = new() { Spacing = 8 };
        // Path of the skin file that the preview shows and Apply uses. It starts from the
        // account's stored file.
        string? local = account.Skin?.File is { } existing ? Skins.SkinPath(existing) : null;
        // Token is fetched lazily and reused. Original keeps the profile's current skin bytes so
        // they can be saved to the library before being replaced.
        string? token = null;
        byte[]? original = null;
        Skins.MinecraftProfile? profile = null;
        ComboBox cape = new() { MinWidth = 220 };
        cape.Items.Add(T("不显示披风", "No cape"));
        cape.SelectedIndex = 0;

        // The preview is redrawn only when local names an existing file, otherwise it stays as it
        // was. Errors go to the status line.
        async Task Refresh()
        {
            try
            {
                if (local != null && File.Exists(local))
                    preview.Source = await SkinPreview.Front(await File.ReadAllBytesAsync(local), model.IsOn, 6);
            }
            catch (Exception ex) { status.Text = ex.Friendly(); }
        }
        model.Toggled += async (_, _) => await Refresh();
        async Task Choose()
        {
            // The picked PNG must pass Skins.Validate before local and the mode change. On failure
            // both keep their earlier values.
            StorageFile? file = await new KilnFileOpenPicker { FileTypeFilter = { ".png" } }.PickSingleFileAsync();
            if (file == null) return;
            try
            {
                Skins.Validate(await File.ReadAllBytesAsync(file.Path));
                local = file.Path;
                mode.SelectedIndex = 1;
                await Refresh();
            }
            catch (Exception ex) { status.Text = ex.Friendly(); }
        }
        // Skins.Premium yields a skin path and a slim flag for the trimmed name.
        async Task LoadPremium()
        {
            try
            {
                (local, bool slim) = await Skins.Premium(player.Text.Trim());
                // Setting IsOn may raise Toggled, which calls Refresh as well as the explicit call
                // below.
                model.IsOn = slim;
                mode.SelectedIndex = 2;
                await Refresh();
                status.Text = "";
            }
            catch (Exception ex) { status.Text = ex.Friendly(); }
        }

        var panel = new StackPanel { Spacing = 12 };

        // The name box fills the star column and the Load button sizes to its content in column 1.
        Grid premiumGrid = new() { ColumnSpacing = 8 };
        premiumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        premiumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        premiumGrid.Children.Add(player);
        Button premiumButton = Ui.Button(T("加载", "Load"), async (_, _) => await LoadPremium());
        Grid.SetColumn(premiumButton, 1);
        premiumGrid.Children.Add(premiumButton);

        panel.Children.Add(Ui.Row(preview, Ui.Col(
            Ui.Text(account.Name, 16, FontWeights.Bold),
            Ui.Button(T("选择皮肤文件…", "Choose skin file…"), async (_, _) => await Choose()),
            Ui.Setting(T("纤细模型（Alex）", "Slim model (Alex)"), model))));
        // The mode box appears only for offline accounts. A Microsoft account uploads whatever
        // local holds.
        if (!microsoft) panel.Children.Add(mode);
        panel.Children.Add(premiumGrid);
        if (microsoft) panel.Children.Add(Ui.Setting(T("披风", "Cape"), cape));
        panel.Children.Add(Ui.Text(T("皮肤库", "Skin library"), 12, FontWeights.SemiBold));
        panel.Children.Add(library);
        panel.Children.Add(status);
        // Thumbnail loads are not awaited. Their exceptions are swallowed, so an unreadable entry
        // just keeps an empty image.
        foreach (Skins.SavedSkin saved in Skins.Library())
        {
            var image = new Image { Width = 24, Height = 48 };
            async Task LoadThumbnail()
            {
                try
                {
                    image.Source = await SkinPreview.Front(await File.ReadAllBytesAsync(saved.Url), saved.Slim, 2);
                }
                catch { }
            }
            _ = LoadThumbnail();
            var button = new Button { Content = image, Width = 40, Height = 60, Padding = new Thickness(4) };
            ToolTipService.SetToolTip(button, saved.Label);
            // A library entry sets local and the slim flag, and switches the mode to local file.
            button.Click += async (_, _) => { local = saved.Url; model.IsOn = saved.Slim; mode.SelectedIndex = 1; await Refresh(); };
            var menu = new MenuFlyout();
            var remove = new MenuFlyoutItem { Text = T("从皮肤库移除", "Remove from library") };
            // Removal takes effect at once in the library and the button row, without waiting for
            // Apply.
            remove.Click += (_, _) => { Skins.RemoveFromLibrary(saved); library.Children.Remove(button); };
            menu.Items.Add(remove);
            button.ContextFlyout = menu;
            library.Children.Add(button);
        }

        // Login and the profile request are awaited before the dialog first appears.
        if (microsoft)
        {
            try
            {
                token = (await AccountStore.Shared.Login(account)).AccessToken;
                profile = await Skins.Profile(token);
                foreach (Skins.Cape capeItem in profile.Capes)
                {
                    cape.Items.Add(capeItem.Alias);
                    // Item 0 is "No cape", so profile cape i sits at index i + 1. If several are
                    // active, the last one stays selected.
                    if (capeItem.Active) cape.SelectedIndex = cape.Items.Count - 1;
                }
                if (profile.SkinUrl is { } skinUrl)
                {
                    original = await Net.data([skinUrl]);
                    preview.Source = await SkinPreview.Front(original, profile.Slim, 6);
                    model.IsOn = profile.Slim;
                }
            }
            catch (Exception ex) { status.Text = ex.Friendly(); }
            Button resetButton = Ui.Button(T("恢复默认皮肤", "Reset skin"), async (_, _) =>
            {
                try
                {
                    token ??= (await AccountStore.Shared.Login(account)).AccessToken;
                    // The current remote skin is copied into the library before the reset discards
                    // it.
                    if (original != null) Skins.AddToLibrary(original, profile?.Slim ?? false, account.Name);
                    await Skins.Reset(token);
                    AccountAvatars.Invalidate();
                    MainWindow.Current?.AccountChanged();
                    status.Text = T("已恢复默认皮肤", "Skin reset");
                }
                catch (Exception ex) { status.Text = ex.Friendly(); }
            });
            panel.Children.Add(resetButton);
        }
        else await Refresh();

        // A new dialog is built around the same panel on each pass, so edits and the status text
        // carry over after a failed apply.
        while (true)
        {
            ContentDialogResult result = await new KilnDialog
            {
                XamlRoot = root, Title = T("皮肤 — ", "Skin — ") + account.Name, Content = panel,
                PrimaryButtonText = T("应用", "Apply"), CloseButtonText = T("取消", "Cancel"),
                PreferredWidth = 620
            }.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
            try
            {
                if (microsoft)
                {
                    token ??= (await AccountStore.Shared.Login(account)).AccessToken;
                    // With no local file, only the cape is sent.
                    if (local != null)
                    {
                        if (original != null) Skins.AddToLibrary(original, profile?.Slim ?? false, account.Name);
                        await Skins.Upload(token, local, model.IsOn);
                        Skins.AddToLibrary(await File.ReadAllBytesAsync(local), model.IsOn, account.Name);
                    }
                    // Example: index 2 maps to Capes[1]. Index 0 or -1 gives null, which is passed
                    // to SetCape as no cape.
                    string? capeId = cape.SelectedIndex <= 0 ? null : profile?.Capes[cape.SelectedIndex - 1].Id;
                    await Skins.SetCape(token, capeId);
                }
                else
                {
                    Account.OfflineSkin? offlineSkin = null;
                    // Mode 0 leaves offlineSkin null, and that null is what SetSkin receives.
                    if (mode.SelectedIndex == 2)
                    {
                        string name = player.Text.Trim();
                        if (name.Length == 0) throw new LauncherException(T("请输入正版玩家名称", "Enter a premium player name"));
                        (_, bool slim) = await Skins.Premium(name);
                        offlineSkin = new Account.OfflineSkin { Premium = name, Slim = slim };
                    }
                    else if (mode.SelectedIndex == 1)
                    {
                        if (local == null) throw new LauncherException(T("请选择皮肤文件", "Choose a skin file"));
                        // The chosen file goes into the library, and the account refers to the
                        // saved entry's File rather than the picked path.
                        Skins.SavedSkin saved = Skins.AddToLibrary(await File.ReadAllBytesAsync(local), model.IsOn, account.Name);
                        offlineSkin = new Account.OfflineSkin { File = saved.File, Slim = model.IsOn };
                    }
                    AccountStore.Shared.SetSkin(account, offlineSkin);
                }
                // This runs after either branch succeeds, so cached avatars and the main window
                // pick up the new skin.
                AccountAvatars.Invalidate();
                MainWindow.Current?.AccountChanged();
                return;
            }
            catch (Exception ex) { status.Text = ex.Friendly(); }
        }
    }
}
