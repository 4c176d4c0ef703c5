/*
 * Shows a game process's log as a filtered, colored list that a 500 ms timer refreshes while the
 * page is loaded. Refresh polls the process's line revision and takes a snapshot of its bounded
 * line window. It then drops rows that have left that window and appends new lines that match the
 * search text, with the game's secret scrubbed out. Toolbar actions work on the same process:
 * copying the full scrubbed log, opening its log file, killing it, analyzing a crash and exporting
 * a diagnostics zip.
 */
using Kiln.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Data;

namespace Kiln.App.Pages;

public sealed class GameLogPage : Page
{
    private readonly GameProcess _game;
    private readonly ListView _output;
    private readonly TextBox _search;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Starts at -1 so the first Refresh never matches the process revision; the search box resets
    /// it the same way to force a pass.
    /// </summary>
    private long _revision = -1;
    /// <summary>
    /// Absolute sequence number of the next log line not yet examined, which survives the snapshot
    /// window sliding forward.
    /// </summary>
    private long _nextLine;
    /// <summary>
    /// Starts null, so the first Refresh always differs from the search text and seeds the list
    /// from the oldest available line.
    /// </summary>
    private string? _lastFilter;
    private readonly System.Collections.ObjectModel.ObservableCollection<LogLine> _lines = [];
    private readonly CheckBox _follow = new() { Content = Localization.T("自动滚动", "Auto scroll"), IsChecked = true };
    private readonly Button _stop;

    public GameLogPage(GameProcess game)
    {
        _game = game;
        _output = new() { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = false, Padding = new Thickness(14), Background = Solid(0x161615) };
        _search = new TextBox { PlaceholderText = Localization.T("筛选日志", "Filter log"), Width = 220 };
        var root = new Grid { RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = Ui.Header(Localization.T("游戏日志", "Game log"), Ui.Button(Localization.T("返回", "Back"), (_, _) => MainWindow.Current!.NavigateTo("home")));
        root.Children.Add(header);
        _output.ItemTemplate = (DataTemplate)XamlReader.Load("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><TextBlock Text='{Binding Text}' Foreground='{Binding Foreground}' FontFamily='Consolas' FontSize='11.5' IsTextSelectionEnabled='True' TextWrapping='NoWrap' /></DataTemplate>");
        // Zero padding and zero minimum height pack the rows tightly, like a console.
        var itemStyle = new Style(typeof(ListViewItem));
        itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        itemStyle.Setters.Add(new Setter(MinHeightProperty, 0d));
        itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        _output.ItemContainerStyle = itemStyle;
        _output.ItemsSource = _lines;
        ScrollViewer.SetHorizontalScrollBarVisibility(_output, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollMode(_output, ScrollMode.Enabled);
        _stop = Ui.Button(Localization.T("结束游戏", "Stop game"), (_, _) => game.Kill());
        var copy = Ui.Button(Localization.T("复制", "Copy"), (_, _) =>
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(Diagnostics.Scrub(string.Join(Environment.NewLine, game.Lines), game.Secret));
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        });
        var openFile = Ui.Button(Localization.T("打开日志文件", "Open log file"), async (_, _) =>
        {
            var path = game.LogFilePath;
            if (path != null && File.Exists(path))
                try { await Windows.System.Launcher.LaunchFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(path)); }
                catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
        });
        openFile.IsEnabled = game.LogFilePath != null;
        // Ticking the box jumps to the end at once instead of waiting for the next new line.
        _follow.Checked += (_, _) => ScrollToEnd();
        var tools = Ui.Row(Ui.SearchField(_search), _follow, copy, openFile, _stop,
            Ui.Button(Localization.T("分析崩溃", "Analyze crash"), async (_, _) =>
        {
            // A process without an instance is analyzed with an empty game directory.
            var f = CrashAnalyzer.Analyze(game.Lines, game.Instance?.GameDir ?? "");
            await App.ShowInfo(App.MainAppWindow, f == null ? Localization.T("没有发现已知崩溃原因。", "No known crash cause found.") : f.Reason + "\n" + f.Detail);
        }),
            Ui.Button(Localization.T("导出诊断包…", "Export diagnostics…"), async (_, _) => await Export()));
        Grid.SetRow(tools, 1); root.Children.Add(tools);
        Grid.SetRow(_output, 2);
        root.Children.Add(_output);
        // The timer runs only while the page is in the tree, so a page that is navigated away from
        // stops polling.
        Loaded += (_, _) => { Refresh(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
        _search.TextChanged += (_, _) => { _revision = -1; Refresh(); };
        _timer.Tick += (_, _) => Refresh();
        Content = root;
    }

    private void Refresh()
    {
        _stop.Visibility = _game.State is GameProcess.GameState.Starting or GameProcess.GameState.Running or GameProcess.GameState.Visible ? Visibility.Visible : Visibility.Collapsed;
        var current = _game.LineRevision;
        // An unchanged revision means there is no new output, so only the stop button's visibility
        // is updated.
        if (_revision == current) return;
        _revision = current;
        var snapshot = _game.LogSnapshot();
        // The snapshot's own revision replaces the one read above, so later polls compare against
        // what was actually rendered.
        _revision = snapshot.Revision;
        // Sequence number of the first line still held; for example, End 1200 with 1000 lines
        // gives 200.
        long firstAvailable = snapshot.End - snapshot.Lines.Count;
        if (_lastFilter != _search.Text)
        {
            // Changing the filter changes the identity of all visible rows, so replacement
            // is clearer than trying to reconcile the two lists.
            _lines.Clear();
            _nextLine = firstAvailable;
            _lastFilter = _search.Text;
        }
        while (_lines.Count > 0 && _lines[0].Sequence < firstAvailable) _lines.RemoveAt(0);
        // Lines that fell out of the window between polls are skipped; for example, _nextLine 150
        // and firstAvailable 200 start at 200.
        for (long sequence = Math.Max(_nextLine, firstAvailable); sequence < snapshot.End; sequence++)
        {
            string text = snapshot.Lines[(int)(sequence - firstAvailable)];
            // The filter is matched against the raw text before scrubbing, and an empty filter
            // matches every line.
            if (!text.Contains(_search.Text, StringComparison.OrdinalIgnoreCase)) continue;
            _lines.Add(new LogLine(sequence, Diagnostics.Scrub(text, _game.Secret)));
        }
        _nextLine = snapshot.End;
        if (_follow.IsChecked == true) ScrollToEnd();
    }

    private void ScrollToEnd()
    { if (_output.Items.Count > 0) _output.ScrollIntoView(_output.Items[_output.Items.Count - 1]); }

    [Microsoft.UI.Xaml.Data.Bindable]
    public sealed class LogLine(long sequence, string text)
    {
        public string Text { get; } = text;
        public long Sequence { get; } = sequence;
        /// <summary>
        /// A case-sensitive substring test picks the color, and ERROR, Exception or FATAL outrank
        /// WARN.
        /// </summary>
        public Brush Foreground { get; } = Solid(text.Contains("ERROR") || text.Contains("Exception") || text.Contains("FATAL") ? 0xFF7B7Bu : text.Contains("WARN") ? 0xF5C04Fu : 0xD6DBE6u);
    }
    /// <summary>
    /// Splits a 24-bit RGB value into bytes with full opacity; for example, 0x123456 gives R 0x12,
    /// G 0x34, B 0x56.
    /// </summary>
    private static SolidColorBrush Solid(uint rgb) => new(Windows.UI.Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    private async Task Export()
    {
        // Without an instance there is nothing to export, so no picker is shown.
        if (_game.Instance == null) return;
        var picker = new KilnFileSavePicker
        {
            SuggestedFileName = _game.InstanceName + "-diagnostics",
            FileTypeChoices = { {"ZIP", new List<string>{ ".zip" }} }
        };
        var file = await picker.PickSaveFileAsync();
        // A cancelled picker returns null and ends the export quietly.
        if (file == null) return;
        try { await Diagnostics.Export(_game.Instance, _game, file.Path); }
        catch (Exception ex) { await Ui.ShowError(XamlRoot, ex); }
    }
}
