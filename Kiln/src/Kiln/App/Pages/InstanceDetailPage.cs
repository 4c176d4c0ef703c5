/*
 * Builds the detail page for one game instance as a tab strip. The overview, worlds and settings
 * tabs come from BuildSection, and the other tabs are handed to ModManager and ContentFilesPage.
 * Every edit reads the instance's Setup, changes one field and writes the whole setup back with
 * LauncherSettings.Shared.SaveInstanceSetup and the instance directory. Actions that change what
 * the page shows call UpdateDetail, which asks the main window to show the instance again instead
 * of patching controls in place. Playing, playing a world and exporting a launch script all go
 * through LaunchCoordinator.Launch with different LaunchOptions.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Kiln.App.DotScene;
using Kiln.Core;

namespace Kiln.App.Pages;

/// <summary>版本详情：信息 + 分区标签（Mod / 设置 / …）。</summary>
public sealed class InstanceDetailPage : Page {
    private readonly McInstance _instance;

    private static string T(string zh, string en) => Localization.T(zh, en);
    /// <summary>
    /// Replaced by a fresh panel at the start of every BuildSection call, so it only ever holds the
    /// panel of the section built last.
    /// </summary>
    private StackPanel _detail = new(); // 详情区，切换分区时重建

    public InstanceDetailPage(McInstance instance) {
        _instance = instance;
        // The section keys "overview", "worlds" and "settings" passed here must match the string
        // comparisons inside BuildSection; any other key falls through to the generic card at the
        // end of that method.
        Content = Ui.Tabs("instance", instance.Name,
            (T("概览", "Overview"), () => BuildSection("overview")),
            ("Mod", () => new ModManager(instance)),
            (T("存档", "Worlds"), () => BuildSection("worlds")),
            (T("资源包", "Resource packs"), () => new ContentFilesPage(instance, "resourcepacks")),
            (T("光影", "Shaders"), () => new ContentFilesPage(instance, "shaderpacks")),
            (T("截图", "Screenshots"), () => new ContentFilesPage(instance, "screenshots")),
            (T("设置", "Settings"), () => BuildSection("settings")));
    }

    /// <summary>
    /// Rebuilds the view by re-showing the same instance through the main window, so the new page
    /// reads the freshly saved Setup; used after icon changes and world import or deletion.
    /// </summary>
    private void UpdateDetail() => MainWindow.Current.ShowInstance(_instance);

    /// <summary>构建某个分区：返回可滚动的卡片。</summary>
    private UIElement BuildSection(string section) {
        var inst = _instance;
        var setup = inst.Setup;
        var s = LauncherSettings.Shared;
        // A new panel per call, so sections never share children; each branch fills it and either
        // returns its own layout or falls through to the final ScrollViewer.
        _detail = new StackPanel { Spacing = 12 };

        if (section == "overview") {
            // Header layout: a fixed 48-pixel icon column, a star column for name, description and
            // badges, and an auto-sized column for the Play button.
            var head = new Grid { ColumnSpacing = 14 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = Ui.Button("", async (_, _) => {
                // A null result means the picker was cancelled and nothing is saved.
                var picked = await IconPicker.Pick(XamlRoot, inst.Icon); if (picked == null) return;
                // An empty string from the picker clears the custom icon, stored as null rather
                // than as an empty name.
                var update = inst.Setup; update.Icon = string.IsNullOrEmpty(picked) ? null : picked;
                s.SaveInstanceSetup(update, inst.Dir);
                // Awaited before UpdateDetail so the textures for the picked icon are requested
                // before the page is rebuilt around it.
                await BlockTextures.Shared.Ensure([picked]);
                UpdateDetail();
            });
            // The button's text is replaced by the block icon, and padding and border are removed
            // so only the 48-pixel icon shows.
            icon.Content = BlockIconControl.For(inst.Icon, 48);
            icon.Padding = new Thickness(0); icon.BorderThickness = new Thickness(0);
            head.Children.Add(icon);
            var title = Ui.Text(inst.Name, 17, FontWeights.Bold);
            title.MaxLines = 1; title.TextTrimming = TextTrimming.CharacterEllipsis;
            var description = Ui.Text(inst.Description, 12);
            description.Foreground = Ui.Brush("KilnTextSecondary");
            var meta = Ui.Col(title, description);
            meta.Spacing = 4;
            // FormatPlayTime returns null when there is nothing to show, in which case the
            // played-time line is left out.
            var playTime = McInstance.FormatPlayTime(setup.PlayTime);
            if (playTime != null) {
                var played = Ui.Text(T($"已玩 {playTime}", $"Played for {playTime}"), 12);
                played.Foreground = Ui.Brush("KilnTextSecondary");
                meta.Children.Add(played);
            }
            var badges = Ui.Row();
            // Local helper that appends one bordered, padded label to the badge row.
            void Badge(string text) => badges.Children.Add(new Border {
                Padding = new Thickness(6, 3, 6, 3), Background = Ui.Brush("KilnPanelSecondary"),
                BorderBrush = Ui.Brush("KilnStroke"), BorderThickness = new Thickness(1),
                Child = Ui.Text(text, 11)
            });
            badges.Spacing = 6;
            Badge($"Java {inst.JavaMajor}+");
            if (inst.Isolated) Badge(T("独立游戏目录", "Separate game directory"));
            meta.Children.Add(badges);
            Grid.SetColumn(meta, 1); head.Children.Add(meta);
            var play = Ui.Button(T("开始游戏", "Play"), async (_, _) => {
                // OperationCanceledException is swallowed because it means the user cancelled the
                // queued launch; every other error is shown in a dialog.
                try { await LaunchCoordinator.Launch(inst, new LaunchOptions()); }
                catch (OperationCanceledException) { /* 排队被用户取消 */ }
                catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
            });
            // The button's plain label is swapped for an icon and text row so the glyph sits
            // beside the word.
            play.Content = Ui.Row(
                new FontIcon { Glyph = "\uE768", FontSize = 11 },
                Ui.Text(T("开始游戏", "Play"), 12.5));
            play.Background = Ui.Brush("KilnAccent");
            play.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
            // Casts the content back to FlowRow, so Ui.Row must return one or this throws; the
            // white foreground is pushed to each text and icon child explicitly.
            foreach (var child in ((FlowRow)play.Content).Children) {
                if (child is TextBlock text) text.Foreground = play.Foreground;
                if (child is FontIcon fontIcon) fontIcon.Foreground = play.Foreground;
            }
            Grid.SetColumn(play, 2); head.Children.Add(play);
            var management = new List<Button> {
                Ui.Button(Localization.T("重命名", "Rename"), async (_, _) => {
                    // Prompt yields whether the user confirmed and the entered name; on success
                    // the current page is reloaded so the new name shows.
                    var (confirmed, name) = await Ui.Prompt(XamlRoot, Localization.T("重命名", "Rename"), inst.Name, inst.Name);
                    if (confirmed)
                        try { InstanceManager.Rename(inst, name); MainWindow.Current.ReloadCurrentPage(); }
                        catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
                }),
                Ui.Button(Localization.T("复制", "Duplicate"), async (_, _) => {
                    // Suggests the current name plus " copy" as the duplicate's name.
                    var (confirmed, newName) = await Ui.Prompt(XamlRoot, Localization.T("复制为新版本", "Duplicate as"), inst.Name, inst.Name + " copy");
                    if (confirmed)
                        try { InstanceManager.Duplicate(inst, newName); MainWindow.Current.ReloadCurrentPage(); }
                        catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
                }),
                Ui.Button(Localization.T("补全文件", "Repair files"), async (_, _) => {
                    // The repair runs as a visible job whose state is set to Success, Cancelled or
                    // failed with a friendly message, depending on how CompleteFiles ends.
                    var job = MainWindow.NewJob(Localization.T($"补全 {inst.Name}", $"Repair {inst.Name}"));
                    try {
                        await Installer.CompleteFiles(inst, job);
                        job.State = Job.JobState.Success;
                        await App.ShowInfo(App.MainAppWindow, Localization.T("文件已补全。", "Files repaired."));
                    } catch (OperationCanceledException) { job.State = Job.JobState.Cancelled; }
                    catch (Exception ex) { job.Fail(ex.Friendly()); await Ui.ShowError(XamlRoot, ex); }
                }),
                Ui.Button(Localization.T("导出整合包", "Export modpack"), async (_, _) => {
                    await ExportModpack(inst);
                }),
                Ui.Button(Localization.T("导出启动脚本", "Export launch script"), async (_, _) => {
                    await ExportScript(inst);
                }),
                Ui.Button(T("导出诊断包…", "Export diagnostics…"), async (_, _) => {
                    await ExportDiagnostics(inst);
                }),
                Ui.Button(T("创建桌面快捷方式", "Create desktop shortcut"), (_, _) => SystemIntegration.CreateShortcut(inst)),
                Ui.Button(T("复制启动链接", "Copy launch link"), (_, _) => SystemIntegration.CopyLaunchLink(inst))
            };
            // Delete is added last, so it lands in the final grid cell, and is coloured red to set
            // it apart.
            var delete = Ui.Button(T("删除", "Delete"), async (_, _) => await DeleteInstance(inst));
            delete.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xC2, 0x3D, 0x3D));
            management.Add(delete);
            // Three star columns and three auto rows form a 3 by 3 grid; the list above holds
            // exactly nine buttons, so a tenth would need another row definition.
            var management_grid = new Grid { Name = "InstanceManagement", ColumnSpacing = 8, RowSpacing = 8 };
            for (var column = 0; column < 3; column++) {
                management_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                management_grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            for (var index = 0; index < management.Count; index++) {
                var button = management[index];
                // Reads back the string label Ui.Button set as content; any non-string content
                // becomes an empty label.
                var label = (button.Content as string) ?? "";
                // Wrapping the label in a TextBlock lets long translations trim with an ellipsis
                // instead of widening the cell.
                button.Content = new TextBlock { Text = label, FontSize = 12.5, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Center;
                button.MinWidth = 0;
                button.Height = 32;
                // The full label is reused as tooltip and automation name so trimmed text stays
                // readable and accessible.
                ToolTipService.SetToolTip(button, label);
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, label);
                // Fills row by row: for example index 7 gives column 7 % 3 = 1 and row 7 / 3 = 2.
                Grid.SetColumn(button, index % 3);
                Grid.SetRow(button, index / 3);
                management_grid.Children.Add(button);
            }
            _detail.Children.Add(management_grid);
            _detail.Spacing = 8;
            // Buttons are added without column or row positions; InstanceCardUi.Adapt is applied
            // to the grid after they are all in place.
            var folders = new Grid { Name = "InstanceFolders" };
            // The version folder and the game directory, then six named subfolders resolved under
            // the game directory.
            var allFolders = new (string Label, string Dir)[] {
                (T("版本文件夹", "Version folder"), inst.Dir),
                (T("游戏目录", "Game directory"), inst.GameDir),
                ("Mods", Path.Combine(inst.GameDir, "mods")),
                (T("存档", "Worlds"), Path.Combine(inst.GameDir, "saves")),
                (T("资源包", "Resource packs"), Path.Combine(inst.GameDir, "resourcepacks")),
                (T("光影", "Shaders"), Path.Combine(inst.GameDir, "shaderpacks")),
                (T("截图", "Screenshots"), Path.Combine(inst.GameDir, "screenshots")),
                (T("崩溃报告", "Crash reports"), Path.Combine(inst.GameDir, "crash-reports")),
            };
            foreach (var (label, dir) in allFolders) {
                var button = OpenFolderButton(dir);
                var text = new TextBlock { Text = label, FontSize = 12.5, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
                button.Content = InstanceCardUi.FileLabel(new FontIcon { Glyph = "\uE8B7", FontSize = 14, Foreground = Ui.Brush("KilnAccent") }, text, 16);
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                button.MinWidth = 0;
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.Height = 32;
                // The tooltip shows the full path, since the button only shows the short label.
                ToolTipService.SetToolTip(button, dir);
                folders.Children.Add(button);
            }
            InstanceCardUi.Adapt(folders, 140, 8);
            // The overview returns its own three-card layout here and never reaches the generic
            // return at the end.
            return Ui.Scroll(
                Ui.Card("", head),
                Ui.Card(T("文件夹", "Folders"), folders),
                Ui.Card(T("管理", "Manage"), _detail));
        }

        if (section == "settings") {
            // Same flow as the header icon: null cancels, an empty pick clears the icon, and the
            // page is rebuilt after textures are requested.
            var icon = Ui.Button(Localization.T("更换图标…", "Change icon…"), async (_, _) => {
                var picked = await IconPicker.Pick(XamlRoot, inst.Icon);
                if (picked == null) return;
                var update = inst.Setup;
                update.Icon = string.IsNullOrEmpty(picked) ? null : picked;
                s.SaveInstanceSetup(update, inst.Dir);
                await BlockTextures.Shared.Ensure([picked]);
                UpdateDetail();
            });
            var iconRow = Ui.Row(icon, BlockIconControl.For(inst.Icon, 40));
            _detail.Children.Add(Ui.Setting(Localization.T("图标", "Icon"), iconRow));
            _detail.Children.Add(Ui.Setting(Localization.T("版本隔离", "Separate game directory"),
                Ui.Toggle(inst.Isolated, Localization.T("隔离", "Separate"), Localization.T("共用", "Shared"), (v) => {
                    var u = inst.Setup; u.Isolation = v; s.SaveInstanceSetup(u, inst.Dir);
                })));
            // Range 0 to 64 in steps of 0.5; 0 is stored as null, meaning automatic, so 4.5 is
            // saved as 4.5 and 0 as no value.
            _detail.Children.Add(Ui.Setting(Localization.T("内存（GB，0 = 自动）", "Memory (GB, 0 = auto)"), Ui.Num(setup.MemoryGB ?? 0, 0, 64, 0.5, (v) => {
                var u = inst.Setup; u.MemoryGB = v > 0 ? v : (double?)null; s.SaveInstanceSetup(u, inst.Dir);
            })));
            var accounts = AccountStore.Shared.Accounts;
            // Index 0 is the follow-current entry, so account i in the store appears at index i +
            // 1.
            var names = new[] { Localization.T("跟随当前账号", "Follow current") }.Concat(accounts.Select((a) => a.Name)).ToArray();
            _detail.Children.Add(Ui.Setting(Localization.T("固定账号", "Pinned account"), Ui.Combo(names,
                setup.Account == null ? 0 : accounts.FindIndex((a) => a.Id == setup.Account) + 1, (i) => {
                    // Picking index 0 unpins; picking index 2 stores the id of accounts[1].
                    var u = inst.Setup; u.Account = i <= 0 ? null : accounts[i - 1].Id; s.SaveInstanceSetup(u, inst.Dir);
                })));
            _detail.Children.Add(Ui.Setting(Localization.T("JVM 参数", "JVM arguments"), Ui.Box(setup.JvmArgs ?? "", "-Xmx 等由 Kiln 自动调优", (v) => {
                // An empty box is stored as null so the value counts as unset instead of as empty
                // arguments.
                var u = inst.Setup; u.JvmArgs = v.Length > 0 ? v : null; s.SaveInstanceSetup(u, inst.Dir);
            })));
            _detail.Children.Add(Ui.Setting(T("Java", "Java"), JavaPicker(inst)));
            _detail.Children.Add(Ui.Setting(T("版本类型文字", "Version type text"), Ui.Box(setup.CustomInfo ?? "", T("跟随全局设置", "Use global setting"), (value) => {
                // Unlike the other boxes, whitespace-only text is also cleared to null here, so
                // the global setting applies.
                var u = inst.Setup; u.CustomInfo = string.IsNullOrWhiteSpace(value) ? null : value;
                s.SaveInstanceSetup(u, inst.Dir);
            })));
            _detail.Children.Add(Ui.Setting(Localization.T("游戏参数", "Game arguments"), Ui.Box(setup.GameArgs ?? "", "--width 1280 …", (v) => {
                var u = inst.Setup; u.GameArgs = v.Length > 0 ? v : null; s.SaveInstanceSetup(u, inst.Dir);
            })));
            _detail.Children.Add(Ui.Setting(Localization.T("进入服务器（地址[:端口]）", "Join server (host[:port])"), Ui.Box(setup.ServerEnter ?? "", "mc.example.com", (v) => {
                // Empty text clears the server to join; otherwise the host[:port] text is stored
                // as typed.
                var u = inst.Setup; u.ServerEnter = v.Length > 0 ? v : null; s.SaveInstanceSetup(u, inst.Dir);
            })));
        }

        if (section == "worlds") {
            // An empty list shows a hint line, and the header count still reads 0.
            var worlds = InstanceManager.Worlds(inst);
            if (worlds.Count == 0) {
                var empty = Ui.Text(T("还没有存档", "No worlds yet"), 12);
                empty.Foreground = Ui.Brush("KilnTextSecondary");
                empty.Margin = new Thickness(0, 8, 0, 8);
                _detail.Children.Add(empty);
            }
            foreach (var world in worlds) {
                var play = Ui.Button(Localization.T("进入", "Play"), async (_, _) => await PlayWorld(inst, world.Name));
                // Per-world play stays visible but is disabled when the instance does not support
                // quick play.
                play.IsEnabled = inst.SupportsQuickPlay;
                // Uses the world's own icon.png when the file exists in its folder, otherwise a
                // grass block icon.
                var iconFile = Path.Combine(world.Url, "icon.png");
                UIElement icon = BlockIconControl.For("Grass", 32);
                if (File.Exists(iconFile))
                    icon = new Image { Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(iconFile)), Width = 32, Height = 32 };
                // LastPlayed is converted to local time and shown to the minute.
                var subtitle = Localization.T("上次游玩：", "Last played: ") + world.LastPlayed.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                var subtitleText = Ui.Text(subtitle, 11.5);
                subtitleText.Foreground = Ui.Brush("KilnTextSecondary");
                var nameText = Ui.Text(world.Name, 13, FontWeights.Medium);
                nameText.TextWrapping = TextWrapping.NoWrap;
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                var titleLabel = Ui.Col(nameText, subtitleText);
                titleLabel.Spacing = 2;
                var row = Ui.RecordRow(InstanceCardUi.FileLabel(icon, titleLabel, 32), play,
                    Ui.Button(Localization.T("导出…", "Export…"), async (_, _) => {
                        await ExportWorld(inst, world);
                    }),
                    InstanceCardUi.IconButton("\uE8B7", T("打开文件夹", "Open folder"), async (_, _) => {
                        await Windows.System.Launcher.LaunchFolderPathAsync(world.Url);
                    }),
                    InstanceCardUi.IconButton("\uE74D", T("删除", "Delete"), async (_, _) => {
                        await DeleteWorld(inst, world);
                    }));
                // Assumes RecordRow puts the action buttons in a StackPanel as its second child;
                // icon-only buttons there are narrowed to 28 pixels.
                foreach (var button in ((StackPanel)row.Children[1]).Children.OfType<Button>()) {
                    if (button.Content is FontIcon) button.Width = 28;
                }
                row.Name = "WorldRecord";
                _detail.Children.Add(row);
            }
            _detail.Spacing = 0;
            return Ui.Scroll(Ui.CardWithActions($"{T("存档", "Worlds")} · {worlds.Count}",
                new[] {
                    Ui.Button(T("导入…", "Import…"), async (_, _) => { await ImportWorld(inst); }),
                    InstanceCardUi.IconButton("\uE8B7", T("打开文件夹", "Open folder"), async (_, _) => {
                        // The saves folder is created first so the shell can open it even when no
                        // world exists yet.
                        var folder = Path.Combine(inst.GameDir, "saves"); Directory.CreateDirectory(folder); await Windows.System.Launcher.LaunchFolderPathAsync(folder);
                    })
                }, _detail));
        }

        // Reached by the settings section and by any unknown key, which gets the Overview title.
        return new ScrollViewer { Content = Ui.Card(
            section == "settings" ? T("版本设置", "Instance settings")
            : section == "worlds" ? T("存档", "Worlds") : T("概览", "Overview"), _detail) };
    }

    /// <summary>“打开文件夹”按钮。</summary>
    private static Button OpenFolderButton(string dir)
        => Ui.Button(Localization.T("打开文件夹", "Open folder"), async (_, _) => {
            // The folder is created first so the shell can open it even before the game has made
            // it. Errors here are logged.
            try { Directory.CreateDirectory(dir); await Windows.System.Launcher.LaunchFolderPathAsync(dir); }
            catch (Exception ex) { Log.log($"[OpenFolder] {ex.Friendly()}"); }
        });

    /// <summary>直接进入存档启动。</summary>
    private async Task PlayWorld(McInstance inst, string world) {
        // The launch needs an account resolved from the instance setup; without one the user is
        // told to add one and nothing starts.
        if (AccountStore.Shared.AccountFor(inst.Setup) == null) {
            await Ui.ShowError(XamlRoot, Localization.T("请先在“账号”页添加账号。", "Add an account first."));
            return;
        }
        // After the launch call returns, the window goes to the home page; a cancelled queue stays
        // silent.
        try { await LaunchCoordinator.Launch(inst, new LaunchOptions { World = world }); MainWindow.Current.NavigateTo("home"); }
        catch (OperationCanceledException) { /* 排队被用户取消 */ }
        catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
    }

    /// <summary>Java 选择：下拉（选中项存进 JavaPath）。</summary>
    private ComboBox JavaPicker(McInstance instance) {
        // The local updating flag guards SelectionChanged while the list is rebuilt, so
        // repopulating items never overwrites the saved JavaPath.
        var picker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        var updating = false;
        void ApplyRuntimes(IReadOnlyList<JavaInfo> runtimes, string? selected) {
            updating = true;
            try {
                picker.Items.Clear();
                // The first entry carries an empty tag, meaning follow the global Java setting.
                picker.Items.Add(new ComboBoxItem { Content = T("跟随全局设置", "Use global setting"), Tag = "" });
                foreach (var runtime in runtimes)
                    picker.Items.Add(new ComboBoxItem { Content = runtime.DisplayName, Tag = runtime.Path });
                // Paths are matched case-insensitively, and a null selection matches the
                // empty-tagged global entry.
                var index = picker.Items.Cast<ComboBoxItem>().ToList().FindIndex((item) => string.Equals((string?)item.Tag ?? "", selected ?? "", StringComparison.OrdinalIgnoreCase));
                // A saved path not among the found runtimes is appended as its own entry so it
                // stays visible and selected.
                if (index < 0 && !string.IsNullOrEmpty(selected)) {
                    picker.Items.Add(new ComboBoxItem { Content = selected, Tag = selected });
                    index = picker.Items.Count - 1;
                }
                // A missing match falls back to index 0, the global entry.
                picker.SelectedIndex = Math.Max(0, index);
            } finally { updating = false; }
        }
        // First fill has no runtimes, so the box shows at once with only the global entry and any
        // saved path.
        ApplyRuntimes([], instance.Setup.JavaPath);
        picker.SelectionChanged += (_, _) => {
            if (updating || picker.SelectedItem is not ComboBoxItem item) return;
            // An empty tag saves null, which returns the instance to the global Java.
            var update = instance.Setup; update.JavaPath = (item.Tag as string) is { Length: > 0 } p ? p : null;
            LauncherSettings.Shared.SaveInstanceSetup(update, instance.Dir);
        };
        // The runtime search runs in the background; CatchUp refills the list using whatever is
        // selected when the search finishes, so a choice made meanwhile is kept.
        _ = CatchUp();
        return picker;
        async Task CatchUp() {
            try {
                var runtimes = await JavaManager.Search();
                ApplyRuntimes(runtimes, (picker.SelectedItem as ComboBoxItem)?.Tag as string);
            } catch (Exception ex) { Log.log($"[JavaPicker] {ex.Friendly()}"); }
        }
    }

    private async Task ExportWorld(McInstance inst, InstanceManager.World world) {
        // Suggests the world name as the file name and only offers zip.
        var save = new KilnFileSavePicker { SuggestedFileName = world.Name, FileTypeChoices = { { "zip", new List<string> { ".zip" } } } };
        var file = await save.PickSaveFileAsync();
        if (file == null) return;
        try { InstanceManager.ExportWorld(world, file.Path); await App.ShowInfo(App.MainAppWindow, Localization.T($"已导出 {file.Path}", $"Exported {file.Path}")); }
        catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
    }

    private async Task DeleteWorld(McInstance inst, InstanceManager.World world) {
        // Close is the default button, so pressing Enter cancels instead of deleting.
        var confirmed = await new KilnDialog {
            XamlRoot = XamlRoot,
            Title = Localization.T("删除存档", "Delete world"),
            Content = Localization.T($"确定要删除存档 {world.Name} 吗？存档会被移到回收站。", $"Delete the world {world.Name}? It will be moved to the Recycle Bin."),
            PrimaryButtonText = Localization.T("删除", "Delete"), CloseButtonText = Localization.T("取消", "Cancel"),
            DefaultButton = ContentDialogButton.Close
        }.ShowAsync() == ContentDialogResult.Primary;
        if (!confirmed) return;
        // After the world folder is passed to Recycle.Delete, the page is rebuilt so the list
        // drops it.
        try { Recycle.Delete(world.Url); UpdateDetail(); }
        catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
    }

    private async Task ImportWorld(McInstance inst) {
        var open = new KilnFileOpenPicker { FileTypeFilter = { ".zip" } };
        var file = await open.PickSingleFileAsync();
        if (file == null) return;
        // ImportWorld returns the name the world was imported under, which is shown before the
        // page is rebuilt.
        try { var name = InstanceManager.ImportWorld(file.Path, inst); await App.ShowInfo(App.MainAppWindow, Localization.T($"已导入存档 {name}。", $"Imported world {name}.")); UpdateDetail(); }
        catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
    }

    private Task ExportModpack(McInstance inst) => ModpackDialogs.Export(XamlRoot, inst);

    private async Task DeleteInstance(McInstance instance) {
        try {
            // Deletion is refused while other instances depend on this one, and their names are
            // listed in the error.
            var deps = InstanceManager.DependentsOf(instance);
            if (deps.Count > 0) {
                await Ui.ShowError(XamlRoot, T("这些版本依赖它：", "These instances depend on it: ") + string.Join(", ", deps));
                return;
            }
            var confirmed = await new KilnDialog {
                XamlRoot = XamlRoot,
                Title = T("删除版本", "Delete instance"),
                Content = T($"确定删除 {instance.Name}？版本文件夹及其中的存档与 Mod 会移到回收站。", $"Delete {instance.Name}? Its folder, worlds and mods will be moved to the Recycle Bin."),
                PrimaryButtonText = T("移到回收站", "Move to Recycle Bin"), CloseButtonText = T("取消", "Cancel"),
                DefaultButton = ContentDialogButton.Close
            }.ShowAsync() == ContentDialogResult.Primary;
            if (!confirmed) return;
            // After the folder is passed to Recycle.Delete, the window goes to the instance list,
            // since this page describes an instance that is gone.
            Recycle.Delete(instance.Dir);
            MainWindow.Current.NavigateTo("instances");
        } catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
    }

    private async Task ExportDiagnostics(McInstance instance) {
        // The suggested name combines the instance name with the current local time in
        // yyyyMMdd-HHmm form.
        var save = new KilnFileSavePicker {
            SuggestedFileName = $"Kiln-diagnostics-{instance.Name}-{DateTime.Now:yyyyMMdd-HHmm}",
            FileTypeChoices = { { "ZIP", new List<string> { ".zip" } } }
        };
        var file = await save.PickSaveFileAsync();
        if (file == null) return;
        try {
            await Diagnostics.Export(instance, null, file.Path);
            await App.ShowInfo(App.MainAppWindow, T("诊断包已导出", "Diagnostics exported"));
        } catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
    }

    private async Task ExportScript(McInstance inst) {
        // Uses the same account check as PlayWorld before asking for a file.
        if (AccountStore.Shared.AccountFor(inst.Setup) == null) {
            await Ui.ShowError(XamlRoot, Localization.T("请先在“账号”页添加账号。", "Add an account first."));
            return;
        }
        var save = new KilnFileSavePicker {
            SuggestedFileName = inst.Name,
            FileTypeChoices = { { "Batch (.bat)", new List<string> { ".bat" } } }
        };
        var file = await save.PickSaveFileAsync();
        if (file == null) return;
        try {
            // The script is produced through the normal launch path, with ExportScript set to the
            // chosen .bat path.
            await LaunchCoordinator.Launch(inst, new LaunchOptions { ExportScript = file.Path });
            await App.ShowInfo(App.MainAppWindow, Localization.T($"已导出 {file.Path}", $"Exported {file.Path}"));
        } catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
    }
}
