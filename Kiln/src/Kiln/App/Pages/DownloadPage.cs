/*
 * Builds a tabbed download view with a game tab and one search tab per resource type, optionally
 * preselecting a type's tab.
 */
using System;
using Kiln.Core;
using static Kiln.Core.Modrinth;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App.Pages;

public sealed class DownloadPage : Page
{
    public DownloadPage(ProjectType? selectedType = null)
    {
        (string, Func<UIElement>)[] tabs =
        {
            (Localization.T("游戏", "Game"), () => new GameDownloadPage()),
            ("Mod", () => new ResourceSearchPage(ProjectType.Mod)),
            (Localization.T("整合包", "Modpacks"), () => new ResourceSearchPage(ProjectType.Modpack)),
            (Localization.T("资源包", "Resource packs"), () => new ResourceSearchPage(ProjectType.ResourcePack)),
            (Localization.T("光影", "Shaders"), () => new ResourceSearchPage(ProjectType.Shader)),
        };

        if (selectedType.HasValue)
        {
            // Any unlisted type, including Shader, falls to 4; the shared "download" key links
            // this to the tabs below.
            Ui.SelectTab("download", selectedType.Value switch
            {
                ProjectType.Mod => 1,
                ProjectType.Modpack => 2,
                ProjectType.ResourcePack => 3,
                _ => 4,
            });
        }

        Content = Ui.Tabs("download", Localization.T("下载", "Download"), tabs);
    }
}
