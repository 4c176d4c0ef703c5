/*
 * Shows a profile dialog for one account. It logs in once to get an access token, then queries
 * name-change timing, owned games and online permissions. Each query sits in its own try, so a
 * failure becomes a text line and does not stop the dialog. A name box checks availability as the
 * user types. The dialog runs in a loop, so cancelling the confirmation returns to it, and a
 * successful rename ends it.
 */
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App.Pages;

/// <summary>Microsoft-account tools: ownership, online permissions, bans and name changes.</summary>
internal static class ProfileEditor
{
    /// <summary>
    /// Passes the Chinese and English strings to Localization.T, which returns the text to show.
    /// </summary>
    private static string T(string zh, string en) => Localization.T(zh, en);

    public static async Task Show(XamlRoot root, Account account)
    {
        // This login sits outside every try, so if it throws, no dialog is shown and the exception
        // reaches the caller. The token is reused by all later calls, including the rename.
        var token = (await AccountStore.Shared.Login(account)).AccessToken;
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Ui.Text(account.Name, size: 18, weight: Microsoft.UI.Text.FontWeights.Bold));

        // Declared outside the try so later code can read Allowed. If the query fails it stays
        // null, and nameChange?.Allowed == true is then false, so the rename button stays
        // disabled.
        MinecraftServices.NameChange? nameChange = null;
        try
        {
            nameChange = await MinecraftServices.GetNameChange(token);
            stack.Children.Add(Ui.Text(nameChange.NextChange is { } next
                ? T($"下次可改名：{next.ToLocalTime():yyyy-MM-dd}", $"Next name change: {next.ToLocalTime():yyyy-MM-dd}")
                : T("现在可以改名", "You can change your name now"), 12));
        }
        catch (Exception ex) { stack.Children.Add(Ui.Text(ex.Friendly(), 12)); }

        try
        {
            var ownership = await MinecraftServices.GetOwnership(token);
            stack.Children.Add(Ui.Card(T("拥有的游戏", "Owned games"),
                Ui.Text($"{(ownership.JavaPurchased ? T("Java 版（已购买）", "Java Edition (purchased)") : T("Java 版（Game Pass）", "Java Edition (Game Pass)"))}{(ownership.Bedrock ? " · Bedrock" : "")}{(ownership.Dungeons ? " · Dungeons" : "")}{(ownership.Legends ? " · Legends" : "")}", 12)));
        }
        catch (Exception ex) { stack.Children.Add(Ui.Text(ex.Friendly(), 12)); }

        try
        {
            var attrs = await MinecraftServices.GetAttributes(token);
            var lines = new List<UIElement>();
            foreach (var (label, ok) in new[] { (T("多人游戏", "Multiplayer"), attrs.Multiplayer), ("Realms", attrs.Realms), (T("聊天", "Chat"), attrs.Chat) })
                lines.Add(Ui.Text($"{label}{(ok ? T("：允许", ": Allowed") : T("：禁用", ": Disabled"))}", 12));
            if (attrs.MultiplayerBan is { } ban)
                lines.Add(Ui.Text($"{T("联机封禁：", "Multiplayer ban: ")}{(ban.Expires is { } d ? d.ToLocalTime().ToString("yyyy-MM-dd") : T("永久", "Permanent"))} {ban.Reason}", 12));
            stack.Children.Add(Ui.Card(T("联机权限", "Online permissions"), lines.ToArray()));
        }
        catch (Exception ex) { stack.Children.Add(Ui.Text(ex.Friendly(), 12)); }

        var input = new TextBox { PlaceholderText = T("新名称", "New name") };
        var hint = Ui.Text("", 12);
        stack.Children.Add(input);
        stack.Children.Add(hint);
        // Shared with the TextChanged handler. generation counts edits, active becomes false once
        // the loop exits, and available holds the latest check result.
        var generation = 0;
        var active = true;
        var available = false;
        KilnDialog? dialog = null;
        input.TextChanged += async (_, _) =>
        {
            // Each edit takes a new number. After each await, a mismatch means a newer edit came
            // in, so that result is dropped. For example, typing "abcd" after "abc" within 350 ms
            // makes the first call hold 1 while generation is 2, so it returns.
            var current = ++generation;
            available = false;
            // Disabled at once so a result for older text cannot be submitted.
            if (dialog is not null) dialog.IsPrimaryButtonEnabled = false;
            var name = input.Text.Trim();
            if (!MinecraftServices.IsValidName(name)) { hint.Text = T("3–16 个字母、数字或下划线", "3–16 letters, digits or underscores"); return; }
            hint.Text = T("正在检查…", "Checking…");
            try
            {
                // Acts as a debounce, so only a pause in typing leads to a server check.
                await Task.Delay(350);
                if (!active || current != generation) return;
                var status = await MinecraftServices.NameStatusOf(name, token);
                if (!active || current != generation) return;
                available = status == MinecraftServices.NameStatus.Available;
                hint.Text = available ? T("可以使用", "Available") : status == MinecraftServices.NameStatus.Taken ? T("已被使用", "Taken") : T("不可用", "Not allowed");
                // Enabled only when the name is free and a change is currently allowed.
                if (dialog is not null) dialog.IsPrimaryButtonEnabled = available && nameChange?.Allowed == true;
            }
            catch (Exception ex) { if (active && current == generation) hint.Text = ex.Friendly(); }
        };

        // The finally clears active and bumps generation, so checks still pending after exit leave
        // hint alone.
        try
        {
            while (true)
            {
                // A new dialog is built each round with the same stack as content, so the typed
                // name and status lines carry over.
                var d = new KilnDialog
                {
                    XamlRoot = root,
                    PreferredWidth = 580,
                    Title = T("正版档案与改名", "Profile & name"),
                    Content = stack,
                    PrimaryButtonText = T("改名…", "Change name…"),
                    IsPrimaryButtonEnabled = available && nameChange?.Allowed == true,
                    CloseButtonText = T("关闭", "Close"),
                };
                // Lets the handler switch the button on whichever dialog is currently open.
                dialog = d;
                if (await d.ShowAsync() != ContentDialogResult.Primary) break;
                var name = input.Text.Trim();
                var confirm = await new KilnDialog
                {
                    XamlRoot = root, Title = T("确认修改玩家名称", "Confirm player name change"),
                    Content = $"{account.Name} → {name}",
                    PrimaryButtonText = T("确定改名", "Change name"), CloseButtonText = T("取消", "Cancel"),
                }.ShowAsync();
                // Cancelling reopens the profile dialog with the input kept.
                if (confirm != ContentDialogResult.Primary) continue;
                // On failure the message goes into hint and the loop shows the dialog again.
                try
                {
                    var newName = await MinecraftServices.ChangeName(name, token);
                    AccountStore.Shared.UpdateName(account, newName);
                    MainWindow.Current!.AccountChanged();
                    break;
                }
                catch (Exception ex) { hint.Text = ex.Friendly(); }
            }
        }
        finally { active = false; generation++; }
    }
}
