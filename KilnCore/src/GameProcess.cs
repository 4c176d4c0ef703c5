using System.Diagnostics;

namespace Kiln.Core;

/// <summary>One run of the game: its process, its log as it arrives, and how it ended.</summary>
public sealed class GameProcess(string instanceName)
{
    public enum GameState { Starting, Idle, Running, Visible, Exited, Crashed }

    /// <summary>Lines kept in memory; the whole log is in <see cref="LogFilePath"/>.</summary>
    const int MaxLines = 5000;

    public string InstanceName { get; } = instanceName;
    public Guid Id { get; } = Guid.NewGuid();
    public McInstance? Instance { get; set; }
    public JavaInfo? Java { get; set; }
    /// <summary>The access token, hidden wherever the log is shown or copied.</summary>
    public string? Secret { get; set; }
    public string CommandLine { get; set; } = "";
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    public DateTime? EndedAt { get; set; }
    public int? ExitCode { get; set; }
    public string? LogFilePath { get; set; }
    public Process? Process { get; set; }
    /// <summary>A new process is already running; the window watch moves it on to Visible.</summary>
    public GameState State { get => (GameState)_state; set => _state = (int)value; }
    int _state = (int)GameState.Running;
    /// <summary>Set by <see cref="Kill"/>, so the non-zero exit that follows isn't counted a crash.</summary>
    public bool Killed { get; private set; }

    readonly object _gate = new();
    readonly List<string> _lines = [];
    long _end;

    /// <summary>The trailing window of the log: <paramref name="End"/> counts every line ever appended, so the
    /// first line held is End minus Lines.Count.</summary>
    public sealed record Snapshot(long Revision, long End, IReadOnlyList<string> Lines);

    public IReadOnlyList<string> Lines { get { lock (_gate) return _lines.ToList(); } }
    public long LineRevision { get { lock (_gate) return _end; } }

    public Snapshot LogSnapshot()
    {
        lock (_gate) return new Snapshot(_end, _end, _lines.ToList());
    }

    /// <summary>Adds output; each line of <paramref name="text"/> becomes one log line.</summary>
    public void Append(string text)
    {
        var lines = text.Replace("\r", "").Split('\n');
        // The text normally ends with a newline, which leaves an empty piece that isn't a line.
        var count = lines[^1].Length == 0 ? lines.Length - 1 : lines.Length;
        lock (_gate)
        {
            for (var i = 0; i < count; i++)
                _lines.Add(lines[i]);
            _end += count;
            if (_lines.Count > MaxLines)
                _lines.RemoveRange(0, _lines.Count - MaxLines);
        }
    }

    public void Kill()
    {
        Killed = true;
        try
        {
            Process?.Kill(true);
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Already exited.
        }
    }

    /// <summary>The game's window has appeared.</summary>
    public void WindowReady(Action<GameProcess>? onWindow)
    {
        // The exit handler may record Exited or Crashed on another thread at the same moment; that
        // state must not be overwritten.
        Interlocked.CompareExchange(ref _state, (int)GameState.Visible, (int)GameState.Running);
        onWindow?.Invoke(this);
    }
}
