using Kiln.Core;
using static Kiln.Core.Modpack;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace Kiln.App.Pages;

/// <summary>The app-hosted way to finish what the pack itself cannot fetch: a file whose author closed the door to third-party
/// launchers. It opens the project's download page and waits for the jar to land in the downloads folder, from where it is
/// picked up and moved into place. The wait runs while the form is loaded — unloading it cancels the wait with it.</summary>
internal sealed class ManualDownloadsForm : UserControl
{
    private IReadOnlyList<ManualFile> _remaining;
    private readonly int _total;
    private CancellationTokenSource _polling;
    private readonly Func<IReadOnlyList<ManualFile>, IReadOnlyList<ManualFile>> _collect;
    private readonly TextBlock _heading = Ui.Text("", 17, FontWeights.Bold);
    private readonly TextBlock _status = Ui.Text("", 11.5);
    private readonly Dictionary<string, FrameworkElement> _rows = [];
    private readonly Microsoft.UI.Xaml.Controls.Button _openAll;
    private Task _refresh;
    private bool _stopped;

    static string T(string zh, string en) => Kiln.Core.Localization.T(zh, en);

    /// <summary>The Open all button, hosted outside the form on the install page; shown while more than one file remains.</summary>
    public FrameworkElement Actions { get; }

    public event Action Changed;

    public int RemainingCount => _remaining.Count;

    public ManualDownloadsForm(IReadOnlyList<ManualFile> files,
        Func<IReadOnlyList<ManualFile>, IReadOnlyList<ManualFile>> collect = null)
    {
        // Duplicate ids would collide in _rows and inflate the total. Keeping the first of each
        // makes _total the count of distinct files.
        _remaining = files.DistinctBy(f => f.Id).ToList();
        _total = _remaining.Count;
        // The collector can be injected; without one, the real downloads-folder pickup is used.
        _collect = collect ?? (pending => Kiln.Core.Modpack.CollectManualDownloads(pending));

        var hint = Ui.Text(T("这些文件的作者不允许第三方启动器下载。点击“下载”打开 CurseForge 页面下"
            + "载，Kiln 会自动从“下载”文件夹取回并放到正确位置。", "The authors don't allow third-party launchers to download these files. Click Download to open CurseForge; Kiln picks up the files from Downloads and moves them into place."), 12);
        hint.Foreground = Ui.Brush("KilnTextSecondary");

        // A long list would bury the window — it scrolls past a fixed height.
        var list = new StackPanel { Spacing = 0 };
        foreach (var file in _remaining)
        {
            var meta = Ui.Col(Ui.Text(file.Title, 13, FontWeights.SemiBold), Ui.Text(file.FileName, 11.5));
            meta.Spacing = 3;
            var row = Ui.RecordRow(meta, Ui.Button(T("下载", "Download"), async (_, _) => await Open(file.PageUrl)));
            var cell = new Border { BorderBrush = Ui.Brush("KilnStroke"), BorderThickness = new Thickness(0, 0, 0, 1), Child = row };
            _rows[file.Id] = cell;
            list.Children.Add(cell);
        }
        _openAll = Ui.Button(T("全部打开", "Open all"), async (_, _) =>
        {
            foreach (var file in _remaining.ToArray()) // a snapshot: a refresh may replace the list meanwhile
                await Open(file.PageUrl);
        });
        var actions = Ui.Row(_openAll);
        actions.Spacing = 8;
        Actions = actions;
        _status.Foreground = Ui.Brush("KilnTextSecondary");

        var content = Ui.Col(
            _heading,
            hint,
            new ScrollViewer { Content = list, MaxHeight = 240, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
            _status);
        content.Spacing = 12;
        Content = content;

        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
        Render();
    }

    private static async Task Open(string address)
    {
        // Only absolute http or https addresses are launched; anything else is silently ignored.
        if (Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http")
            await Windows.System.Launcher.LaunchUriAsync(uri);
    }

    /// <summary>Re-checks the downloads folder now; a check already running is shared rather than started again.</summary>
    public Task RefreshAsync() => _refresh is not { IsCompleted: false }
        ? _refresh = RefreshCore()
        : _refresh;

    public void Start()
    {
        // A live source means a loop is already running; starting another would poll twice. A
        // source that is cancelled but not yet cleared is replaced.
        if (_polling is { IsCancellationRequested: false }) return;
        // Start must clear this flag. Otherwise a form that was unloaded and loaded again would
        // skip every refresh.
        _stopped = false;
        var polling = new CancellationTokenSource();
        _polling = polling;
        _ = Poll(polling);
    }

    private async Task Poll(CancellationTokenSource polling)
    {
        try
        {
            await RefreshAsync();
            while (!polling.IsCancellationRequested && _remaining.Count > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), polling.Token);
                await RefreshAsync();
            }
        }
        catch (OperationCanceledException) when (polling.IsCancellationRequested) { }
        finally
        {
            // A Stop followed by a Start can install a new source before this loop ends. Only
            // clear the field if it still holds this loop's source, or the newer loop would be
            // orphaned.
            if (ReferenceEquals(_polling, polling)) _polling = null;
            polling.Dispose();
        }
    }

    /// <summary>A snapshot of the polling state, exposed to the polling tests.</summary>
    internal string PollState => $"loaded={IsLoaded}, stopped={_stopped}, polling={_polling is not null}, refresh={_refresh?.Status}";

    /// <summary>
    /// Runs one check. Stop or an empty list makes it return at once. A collect that throws never
    /// reaches Render, so the rows stay as they were and only the status line shows the error.
    /// </summary>
    private async Task RefreshCore()
    {
        if (_stopped || _remaining.Count == 0) return;
        try
        {
            // The disk scan runs off the UI thread. The current list is passed in and the returned
            // list replaces it whole, so nothing mutates the list in place.
            var left = await Task.Run(() => _collect(_remaining));
            if (_stopped) return; // the form was unloaded while the disk was being read — these results belong to no one
            _remaining = left;
            Render();
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            if (!_stopped) _status.Text = ex.Friendly();
        }
    }

    private void Render()
    {
        _heading.Text = _remaining.Count == 0
            ? T("全部文件已就位", "All files are in place")
            : T($"还有 {_remaining.Count} 个文件需要手动下载", $"{_remaining.Count} files need to be downloaded manually");
        var left = _remaining.Select(f => f.Id).ToHashSet();
        foreach (var (id, cell) in _rows)
            cell.Visibility = left.Contains(id) ? Visibility.Visible : Visibility.Collapsed;
        // With a single file, its own Download button does the same job.
        _openAll.Visibility = _remaining.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _status.Text = _remaining.Count == 0
            ? T("全部文件已就位，可以启动游戏。", "All files are in place. You can start the game.")
            : T($"正在等待下载……（{_total - _remaining.Count}/{_total}）", $"Waiting for downloads… ({_total - _remaining.Count}/{_total})");
        // Reaching zero ends the polling loop without waiting out the current two-second delay.
        if (_remaining.Count == 0) _polling?.Cancel();
    }

    public void Stop()
    {
        // Set before cancelling, so that a refresh still in flight discards its results instead of
        // rendering them.
        _stopped = true;
        _polling?.Cancel();
    }
}
