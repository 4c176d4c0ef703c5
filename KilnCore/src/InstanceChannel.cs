/*
 * Lets one process own a per-user launch channel and other processes hand it a message over a
 * named pipe. Ownership comes from a Local\ named mutex: the owner calls TryOwn, then Listen,
 * which runs a thread-pool loop serving one pipe client at a time. In each exchange the server
 * writes its process id as 4 little-endian bytes, and the client answers with a 4-byte length, the
 * UTF-8 payload, and then waits for a one-byte acknowledgement. A payload is accepted, and passed
 * to the receive callback, only when it is empty or LaunchLink.Parse returns non-null. Dispose
 * stops the loop and releases the mutex on the owning thread.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace Kiln.Core;

/// <summary>
/// Single-launch control channel. The presence of its mutex is the same liveness signal as
/// <see cref="SingleInstance"/>; the caller owns both and keeps the mutex through pairing.
/// </summary>
public sealed class InstanceChannel : IDisposable
{
    /// <summary>
    /// 32768 bytes; Send refuses larger payloads before connecting, and the server drops any
    /// connection whose declared length is outside 0..MaxBytes without acknowledging it.
    /// </summary>
    private const int MaxBytes = 32 * 1024;

    /// <summary>
    /// Null until Listen runs; Listen refuses a second call once this is set.
    /// </summary>
    public Task? Completion { get; private set; }

    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();
    private readonly string _name;
    /// <summary>
    /// Managed thread id that acquired the mutex, or 0 when not owned; mutex ownership is
    /// thread-affine, so release has to happen on this thread.
    /// </summary>
    private int _ownerThread;
    private bool _disposed;

    public InstanceChannel(string name)
    {
        // Allows 1 to 180 characters of ASCII letters, digits, '.', '-' and '_', because the same
        // name is used for both the session-local mutex and the pipe.
        if (name.Length is 0 or > 180 || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '.' and not '-' and not '_'))
            throw new ArgumentException("Invalid activation channel name.", nameof(name));
        _name = name;
        // Created without initial ownership; only TryOwn acquires it.
        _mutex = new(false, @"Local\" + name);
    }

    public bool TryOwn()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A repeat call from the owning thread returns true without waiting again, so the mutex is
        // not acquired twice; any other thread gets false.
        if (_ownerThread != 0) return _ownerThread == Environment.CurrentManagedThreadId;
        bool own;
        try { own = _mutex.WaitOne(0); }
        catch (AbandonedMutexException) { own = true; }
        if (own) _ownerThread = Environment.CurrentManagedThreadId;
        return own;
    }

    public void Listen(Action<string> receive)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Requires a successful TryOwn on this same thread and only one listen loop per instance.
        if (_ownerThread != Environment.CurrentManagedThreadId || Completion != null) throw new InvalidOperationException("Activation channel is not owned by this thread.");
        var stop = _stop.Token;
        Completion = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // One server instance at a time, and a fresh stream for each client; the
                    // stream is disposed at the end of each iteration, including on skip or error.
                    using var pipe = new NamedPipeServerStream(
                        _name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous
                    );
                    await pipe.WaitForConnectionAsync(stop).ConfigureAwait(false);
                    using var request = CancellationTokenSource.CreateLinkedTokenSource(stop);
                    // Each exchange gets 2 seconds after connecting; a timeout only drops that
                    // client and the loop keeps listening.
                    request.CancelAfter(TimeSpan.FromSeconds(2));

                    var header = new byte[4];
                    // The same 4-byte buffer is reused afterwards to read the client's length
                    // prefix.
                    BinaryPrimitives.WriteInt32LittleEndian(header, Environment.ProcessId);
                    await pipe.WriteAsync(header, request.Token).ConfigureAwait(false);
                    await pipe.ReadExactlyAsync(header, request.Token).ConfigureAwait(false);
                    var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    // Example: a declared length of 40000 is over 32768, so the pipe is closed
                    // with no acknowledgement.
                    if (length is < 0 or > MaxBytes) continue;
                    var bytes = new byte[length];
                    await pipe.ReadExactlyAsync(bytes, request.Token).ConfigureAwait(false);
                    // Strict decoding throws on invalid UTF-8, which ends up in the general catch
                    // below.
                    var message = Utf8.GetString(bytes);
                    var accepted = message.Length == 0 || LaunchLink.Parse(message) != null;
                    if (accepted) receive(message);
                    // Acknowledgement byte is 1 for accepted and 0 for rejected.
                    await pipe.WriteAsync(new byte[] { accepted ? (byte)1 : (byte)0 }, request.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    // Failures are logged, and a 100 ms pause keeps repeated errors from spinning
                    // the loop.
                    if (stop.IsCancellationRequested) break;
                    Log.log("[Activation] " + e.Friendly());
                    try { await Task.Delay(100, stop).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        });
    }

    /// <summary>
    /// Client side: a 5-second deadline linked to the caller's token covers everything from connect
    /// through reading the acknowledgement.
    /// </summary>
    public static async Task Send(string name, string message, CancellationToken ct = default, Action<int>? beforeSend = null)
    {
        var bytes = Utf8.GetBytes(message);
        if (bytes.Length > MaxBytes) throw new ArgumentException("Activation link is too long.", nameof(message));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
        var header = new byte[4];
        await pipe.ReadExactlyAsync(header, deadline.Token).ConfigureAwait(false);
        // Gives the caller the listener's process id before any payload is written.
        beforeSend?.Invoke(BinaryPrimitives.ReadInt32LittleEndian(header));
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await pipe.WriteAsync(header, deadline.Token).ConfigureAwait(false);
        await pipe.WriteAsync(bytes, deadline.Token).ConfigureAwait(false);
        var ack = new byte[1];
        await pipe.ReadExactlyAsync(ack, deadline.Token).ConfigureAwait(false);
        // Any acknowledgement other than 1 is reported as a rejected link.
        if (ack[0] != 1) throw new ArgumentException("Activation link was rejected.", nameof(message));
    }

    /// <summary>
    /// No BOM on encode; decoding throws on invalid bytes.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: true);

    public void Dispose()
    {
        if (_disposed) return;
        // Throws without marking the object disposed when called off the owning thread, so it can
        // be retried on the right one.
        if (_ownerThread != 0 && _ownerThread != Environment.CurrentManagedThreadId) throw new InvalidOperationException("Release activation ownership on the owning thread.");
        _disposed = true;
        // Cancels before releasing so the listen loop stops; Dispose does not wait for it.
        _stop.Cancel();
        if (_ownerThread != 0)
        {
            _mutex.ReleaseMutex();
            _ownerThread = 0;
        }
        _mutex.Dispose();
        // When the loop is still running, the token source is disposed only after Completion
        // finishes, because the loop keeps reading its token.
        if (Completion is null) _stop.Dispose();
        else Completion.ContinueWith(_ => _stop.Dispose(),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
