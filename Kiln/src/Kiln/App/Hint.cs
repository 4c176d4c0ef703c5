using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace Kiln.App;

/// <summary>
/// Flashes a short hint in the main window.
/// </summary>
internal static class Hint
{
    /// <summary>操作反馈，显示在主窗口中。</summary>
    internal static void Show(string text, HintKind kind = HintKind.Info) =>
        MainWindow.Current?.ShowHint(text, kind);
}
