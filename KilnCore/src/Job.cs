/*
 * Holds the live progress of one download or install job, with every mutable field guarded by a
 * single lock so worker threads can write while readers take consistent values. Workers call Enter
 * at each stage and update FileFraction, FileText and Speed; Fraction combines these with the
 * stage position into one overall value. State changes raise StateChanged only when the value
 * actually changes, and Cancel signals the shared token.
 */
using System.Linq;
using System.Threading;

namespace Kiln.Core;

/// <summary>A launcher-owned download/install job, with one shared, thread-safe cancellation token.</summary>
public sealed class Job
{
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>The current stage's label.</summary>
    public string Stage { get { lock (_gate) return _stage; } set { lock (_gate) _stage = value; } }
    private int _stageIndex;
    /// <summary>0-based step within a multi-stage install.</summary>
    public int StageIndex { get { lock (_gate) return _stageIndex; } private set { lock (_gate) _stageIndex = value; } }
    /// <summary>
    /// Defaults to 1 so Fraction has a non-zero divisor before Enter is first called.
    /// </summary>
    private int _stageCount = 1;
    /// <summary>Total steps; 1 for single-stage downloads.</summary>
    public int StageCount { get { lock (_gate) return _stageCount; } private set { lock (_gate) _stageCount = value; } }
    private double _fileFraction;
    /// <summary>Progress within the current stage's byte stream, 0..1.</summary>
    public double FileFraction { get { lock (_gate) return _fileFraction; } set { lock (_gate) _fileFraction = value; } }
    public string FileText { get { lock (_gate) return _fileText; } set { lock (_gate) _fileText = value; } }
    private double _speed;
    /// <summary>Bytes per second.</summary>
    public double Speed { get { lock (_gate) return _speed; } set { lock (_gate) _speed = value; } }
    public bool Silent { get; }
    private JobState _state;

    public JobState State
    {
        get { lock (_gate) return _state; }
        set
        {
            lock (_gate)
            {
                // Assigning the current state again raises no event.
                if (_state == value) return;
                _state = value;
            }
            // Raised after the lock is released, so handlers never run while holding _gate.
            StateChanged?.Invoke(this, value);
        }
    }
    public string? Error { get { lock (_gate) return _error; } set { lock (_gate) _error = value; } }
    private string? _error;
    public string Title { get; }

    public event Action<Job, JobState>? StateChanged;
    private readonly object _gate = new();
    private string _stage = "";
    private string _fileText = "";
    private CancellationTokenSource? _cts = new();

    public Job(string title, bool silent = false) { Title = title; Silent = silent; }
    /// <summary>
    /// Falls back to a default token, which never cancels, when no source is present.
    /// </summary>
    public CancellationToken Token { get { lock (_gate) return _cts?.Token ?? default; } }

    /// <summary>0..1 overall: completed stages plus the current stage's own fraction.</summary>
    public double Fraction
    {
        get
        {
            // Example: stage index 1 of 3 with a file fraction of 0.5 gives (1 + 0.5) / 3 = 0.5;
            // Success forces 1, and a count of 0 or less gives 0.
            lock (_gate) return _stageCount <= 0 ? 0 : _state == JobState.Success ? 1 : Math.Min(1d, (_stageIndex + _fileFraction) / _stageCount);
        }
    }

    /// <summary>
    /// Resets the file progress and text so values from the previous stage do not carry over into
    /// the new one.
    /// </summary>
    public void Enter(string stage, int index, int of) { lock (_gate) { _stage = stage; _stageIndex = index; _stageCount = of; _fileFraction = 0; _fileText = ""; } }
    public void Cancel()
    {
        CancellationTokenSource? cts;
        lock (_gate) cts = _cts;
        // Cancelled outside the lock so token callbacks do not run under _gate.
        cts?.Cancel();
    }

    /// <summary>Records the error and marks the job failed.</summary>
    public void Fail(string error) { Error = error; State = JobState.Failed; }

    public static string FormatSpeed(double bytesPerSecond) => FormatSize(bytesPerSecond) + "/s";

    public static string FormatSize(double bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB"];
        var value = Math.Max(0d, bytes);
        var index = 0;
        // Divides by 1024 until the value is below 1024 or the GB suffix is reached; for example,
        // 1536 gives 1.5 KB.
        for (; value >= 1024d && index < suffixes.Length - 1; value /= 1024d, index++) { }
        // Byte counts are truncated to whole numbers, so 900.7 shows as "900 B"; negative input is
        // clamped to 0 above.
        return index == 0 ? $"{(long)value} B" : $"{value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} {suffixes[index]}";
    }

    public enum JobState { Running, Success, Failed, Cancelled }
}
