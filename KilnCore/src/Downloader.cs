/*
 * Downloads a list of files in parallel and skips those already present and verified.
 * Downloader.Run removes duplicate destinations and checks each file with DownloadItem.IsValid. It
 * then hands the remaining files to Pass, whose workers take items from a shared index and call
 * Fetch. Fetch cycles through the candidate URLs and streams each attempt into a temp file through
 * DownloadEngine.Download, then checks the SHA1 and moves the file into place. VerifyCache is one
 * process-wide table of size:mtime:sha1 stamps loaded from a JSON file in the cache folder, and
 * Run writes it back at the end. A single DownloadCounter is shared by every worker and read by a
 * monitor task that reports progress.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;

namespace Kiln.Core;

/// <summary>
/// One file to fetch: the candidate URLs, the target path, and an optional expected SHA1 and byte
/// size that IsValid and Fetch check against.
/// </summary>
public sealed class DownloadItem
{
    public IReadOnlyList<string> Urls;
    public string Destination;
    public string Sha1;
    public long? Size;

    public DownloadItem(string url, string destination, string sha1 = null, long? size = null, Net.Kind kind = Net.Kind.File)
    {
        // The candidates come from Net.Candidates for the given kind, and Fetch walks them in this
        // order, wrapping around by index modulo the count.
        Urls = Net.Candidates(url, kind);
        Destination = destination;
        // Lowercased once here because IsValid and Fetch compare it with a plain ordinal
        // (in)equality against the computed file hash.
        Sha1 = sha1?.ToLowerInvariant();
        Size = size;
    }

    /// <summary>
    /// A missing file, a path FileInfo rejects, a size mismatch or a hash mismatch all return
    /// false, which makes Run queue the item for download.
    /// </summary>
    public bool IsValid(bool checkHash = true)
    {
        FileInfo info;
        try { info = new FileInfo(Destination); }
        catch { return false; }
        if (!info.Exists) return false;

        var length = info.Length;
        // The size is enforced only when a positive size is known, so with Size = 1024 a 1000-byte
        // file fails, while a null or zero size skips this check.
        if (Size is { } expected && expected > 0 && length != expected) return false;
        // An empty file passes only when Size is explicitly 0; a null Size is treated as 1 here,
        // so an empty file of unknown size is re-downloaded.
        if (length == 0 && (Size ?? 1) != 0) return false;

        if (checkHash && !string.IsNullOrEmpty(Sha1))
        {
            // Size matched, so also require a matching hash. Skip re-hashing files already verified
            // unchanged (same size:mtime:sha1) last run.
            var mtime = (long)(info.LastWriteTimeUtc - DateTime.UnixEpoch).TotalSeconds;
            // Fetch writes the same length:seconds:sha1 format after a download, so a file it
            // stored matches on the next run without hashing.
            var stamp = $"{length}:{mtime}:{Sha1}";
            // The shortcut needs the FastVerify setting and an exactly equal stamp, so any change
            // to length, whole-second mtime or expected hash forces the full hash below.
            if (LauncherSettings.Shared.FastVerify && VerifyCache.Shared.Get(Destination) == stamp)
            {
                return true;
            }
            // A failed hash returns without touching the cache, so the file is downloaded again.
            if (Hash.Sha1File(Destination) != Sha1) return false;
            // This only marks the table dirty in memory; the stamp reaches disk when Save runs at
            // the end of Downloader.Run.
            VerifyCache.Shared.Set(Destination, stamp);
        }
        return true;
    }
}

/// <summary>
/// Remembers, per file, the file's size + mtime + the sha1 that is required — is the exact file a
/// previous run verified as matching. A change in any of those three invalidates the entry, so this
/// is safe: a corruption, a manual replacement, or a date change simply falls back to real hashing. When
/// that holds, unchanged files skip re-hashing entirely.
/// </summary>
public sealed class VerifyCache
{
    /// <summary>
    /// Created on first use, which reads the JSON file once for the whole process.
    /// </summary>
    public static readonly VerifyCache Shared = new();
    private static readonly string CacheFile = Path.Combine(Paths.Cache, "verified.json");

    private readonly object _gate = new();
    /// <summary>
    /// Keys are destination paths and values are stamps; this starting table is replaced by
    /// whatever the constructor deserializes.
    /// </summary>
    private Dictionary<string, string> _table = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set turns this on and a successful Save turns it off, so Save skips the write when nothing
    /// changed.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// An unreadable or malformed file is ignored and the cache starts empty, so every file is then
    /// hashed in full.
    /// </summary>
    private VerifyCache()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, hence the fallback to a
            // new empty table.
            if (File.Exists(CacheFile))
                _table = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(CacheFile))
                         ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch { }
    }

    /// <summary>
    /// Returns null when the path has no entry, which never equals a stamp in IsValid.
    /// </summary>
    public string Get(string path)
    {
        lock (_gate) return _table.TryGetValue(path, out var v) ? v : null;
    }

    public void Set(string path, string stamp)
    {
        // Both changes happen under the same lock that Save holds, so a stamp set during a save is
        // either written or stays marked dirty.
        lock (_gate) { _table[path] = stamp; _dirty = true; }
    }

    public void Save()
    {
        lock (_gate)
        {
            if (!_dirty) return;
            try
            {
                // Writing to a sibling temp file and then moving it over the real file means an
                // interrupted write does not leave a truncated cache file.
                var tmp = CacheFile + ".tmp";
                File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_table));
                File.Move(tmp, CacheFile, true);
                // Cleared only after the move succeeds; on an exception the table stays dirty and
                // a later Save tries again.
                _dirty = false;
            }
            catch (Exception e)
            {
                Log.log("[VerifyCache] 保存失败：" + e.Friendly());
            }
        }
    }
}

/// <summary>
/// Progress totals shared by all workers: Interlocked keeps concurrent updates to bytes and
/// completed files consistent.
/// </summary>
public sealed class DownloadCounter
{
    /// <summary>
    /// Can go down: Download subtracts the bytes of an attempt that failed, so retries are not
    /// counted twice.
    /// </summary>
    private long _bytes;
    private long _done;
    /// <summary>
    /// Total and TotalBytes are plain fields, set once by Run before any worker starts.
    /// </summary>
    public int Total;
    public long TotalBytes;

    public void AddBytes(long n) => Interlocked.Add(ref _bytes, n);
    public void FinishOne() => Interlocked.Increment(ref _done);
    public long Bytes => Interlocked.Read(ref _bytes);
    public int Done => (int)Interlocked.Read(ref _done);
}

/// <summary>
/// Downloads over a shared client: up to 32 connections per host, a 30 second connect timeout and automatic
/// response decompression. Redirects are followed by hand (at most 8, http/https only) so every hop is sent with
/// the download authentication; a failure from the CurseForge CDN is reported as a CurseForge service error.
/// </summary>
public sealed class DownloadEngine
{
    public static readonly DownloadEngine Shared = new();
    private readonly HttpClient _client;

    private DownloadEngine()
    {
        // Redirects are turned off here so OpenDownload can follow them itself and authenticate
        // each hop.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            MaxConnectionsPerServer = 32,
            ConnectTimeout = TimeSpan.FromSeconds(30),
            AutomaticDecompression = DecompressionMethods.All,
        };
        _client = new HttpClient(handler);
        _client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Net.UserAgent);
    }

    /// <summary>Downloads <paramref name="url"/> into a temp file and returns its path. The <paramref name="counter"/> is
    /// updated as bytes arrive. Deletes the temp file on failure.</summary>
    public async Task<string> Download(Uri url, DownloadCounter counter, CancellationToken ct,
        TimeSpan? idleTimeout = null)
    {
        // Counts the bytes of this attempt only, so a failure can remove exactly them from the
        // counter.
        long written = 0;
        // A random name in the cache folder lets parallel downloads, even of the same URL, never
        // share a temp file.
        var tmp = Path.Combine(Paths.Cache, "dl-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var resp = await OpenDownload(url, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // The host comes from the last request after any redirects, so a redirect that
                // lands on one of these CDN hosts is reported as a CurseForge error.
                var host = resp.RequestMessage?.RequestUri?.Host;
                if (host == "edge.forgecdn.net" || host == "mediafilez.forgecdn.net" ||
                    host == "mediafiles.forgecdn.net")
                    throw CurseForge.ServiceError((int)resp.StatusCode, true);
                throw new HttpRequestException($"HTTP {(int)resp.StatusCode}: {url}", null, resp.StatusCode);
            }

            await using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024,
                useAsync: true);
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            var buf = new byte[64 * 1024];
            // Linked to the caller's token so that either the caller or the idle timer can cancel
            // a read.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            while (true)
            {
                // Re-armed before every read: the default 30 seconds limits each gap between
                // chunks, not the whole transfer.
                idle.CancelAfter(idleTimeout ?? TimeSpan.FromSeconds(30));
                int n;
                // Cancellation while the caller's token is still live can only come from the idle
                // timer, so it is rethrown as a timeout that Fetch retries.
                try { n = await src.ReadAsync(buf.AsMemory(0, buf.Length), idle.Token); }
                catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException(T.Invoke("下载连接未继续传输数据", "The download connection stopped sending data"), ex);
                }
                // Disarmed after the read so time spent writing to disk does not count toward the
                // idle limit.
                idle.CancelAfter(Timeout.InfiniteTimeSpan);
                // A read of 0 bytes marks the end of the response body.
                if (n <= 0) break;
                await fs.WriteAsync(buf.AsMemory(0, n), ct);
                written += n;
                counter?.AddBytes(n);
            }
            await fs.FlushAsync(ct);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            try { File.Delete(tmp); } catch { }
            // Undoes this attempt's bytes so progress does not overshoot when Fetch retries.
            counter?.AddBytes(-written);
            throw new TimeoutException(T.Invoke("下载连接超时", "The download connection timed out"), ex);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            counter?.AddBytes(-written);
            throw;
        }

        // The caller owns the returned file: Fetch either moves it into place or deletes it.
        return tmp;
    }

    private async Task<HttpResponseMessage> OpenDownload(Uri url, CancellationToken ct)
    {
        // Counter values 0 through 8 allow nine requests: the first plus at most eight redirects.
        for (var redirects = 0; redirects <= 8; redirects++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            CurseForge.AuthenticateDownload(request, LauncherSettings.Shared.CurseforgeKey);
            // Returns once headers arrive, so Download streams the body instead of buffering it.
            var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // Any other status, including an error, is returned for Download to judge.
            if (response.StatusCode is not (HttpStatusCode.MovedPermanently or HttpStatusCode.Found
                or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)) return response;
            var location = response.Headers.Location;
            response.Dispose();
            if (location is null) throw new LauncherException("Download redirect has no destination");
            // A relative Location is resolved against the URL just requested.
            url = location.IsAbsoluteUri ? location : new Uri(url, location);
            if (url.Scheme is not ("https" or "http")) throw new LauncherException("Unsupported download redirect");
        }
        throw new LauncherException("Too many download redirects");
    }
}

public static class Downloader
{
    /// <summary>
    /// Downloads the files that are missing or fail hash verification with <paramref name="threads"/> workers
    /// (the download thread setting by default), then re-downloads the failures with fewer workers. Progress is
    /// reported on <paramref name="job"/> — progress of every file plus the transfer speed.
    /// </summary>
    public static async Task Run(IReadOnlyList<DownloadItem> items, Job job = null, int? threads = null,
        bool checkHash = true, CancellationToken ct = default)
    {
        // Merges the caller's token with the job's, so cancelling either stops verification, the
        // passes and every request.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            ct, job?.Token ?? CancellationToken.None);
        ct = cancellation.Token;
        ct.ThrowIfCancellationRequested();
        threads ??= LauncherSettings.Shared.DownloadThreads;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Items with the same destination, compared case-insensitively, collapse to the first one.
        var unique = items.Where(i => seen.Add(i.Destination)).ToList();

        // Verify files in parallel too — every file must be tested for completeness.
        var todo = new ConcurrentBag<DownloadItem>();
        // At most eight files are checked at once, since each check may hash a whole file.
        var sem = new SemaphoreSlim(8);
        try
        {
            await Task.WhenAll(unique.Select(async item =>
            {
                await sem.WaitAsync(ct);
                try { if (!item.IsValid(checkHash)) todo.Add(item); } finally { sem.Release(); }
            }));
        }
        finally { sem.Dispose(); }

        if (todo.IsEmpty)
        {
            VerifyCache.Shared.Save(); // the loop may have revalidated some files
            return;
        }

        // The bag's enumeration order is not the input order, so files are fetched in no fixed
        // order.
        var list = todo.ToList();
        Log.log($"[Download] 需要下载 {list.Count} 个文件");
        // Items with no known size add 0, so TotalBytes can be below the real total or 0.
        var counter = new DownloadCounter
        {
            Total = list.Count,
            TotalBytes = list.Aggregate(0L, (sum, i) => sum + (i.Size ?? 0)),
        };

        // The speed ticker is disposed before a failure leaves this method so its CancellationToken source cannot
        // be leaked when a pass ends with an exception.
        using var monitorCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var monitor = Task.Run(async () =>
        {
            long lastBytes = 0;
            var lastTime = DateTime.UtcNow;
            while (!monitorCts.IsCancellationRequested)
            {
                var bytes = counter.Bytes;
                var now = DateTime.UtcNow;
                var dt = (now - lastTime).TotalSeconds;
                // Speed is recomputed only after more than 0.4 s; for example, 1,000,000 bytes
                // over 0.5 s gives 2,000,000 bytes per second.
                if (dt > 0.4 && job != null)
                {
                    job.Speed = (bytes - lastBytes) / dt;
                    lastBytes = bytes;
                    lastTime = now;
                }
                if (job != null)
                {
                    // Bytes decide the fraction when any size is known, capped at 1 because
                    // unknown sizes can push bytes past TotalBytes; otherwise it is files done out
                    // of Total.
                    if (counter.TotalBytes > 0) job.FileFraction = Math.Min(1.0, (double)bytes / counter.TotalBytes);
                    else job.FileFraction = (double)counter.Done / Math.Max(1, counter.Total);
                    job.FileText = $"{counter.Done} / {counter.Total}";
                }
                try { await Task.Delay(250, monitorCts.Token); }
                catch (OperationCanceledException) { break; }
            }
        }, CancellationToken.None);

        try
        {
            var failed = await Pass(list, threads.Value, null, counter, ct);
            // CurseForge errors are set aside as permanent and skip the second pass.
            var permanent = failed.Where(f => f.error is CurseForgeException).ToList();
            failed = failed.Where(f => f.error is not CurseForgeException).ToList();
            if (failed.Count > 0)
            {
                Log.log($"[Download] {failed.Count} 个文件下载失败，降低并发后重试");
                // The retry uses four workers and six attempts per file, with the same counter so
                // progress keeps adding up.
                failed = await Pass(failed.Select(f => f.item).ToList(), threads: 4, attempts: 6, counter, ct);
            }
            failed.AddRange(permanent);
            if (failed.Count > 0)
            {
                // Only the first failure is shown, with the count of all failed files added.
                var (item, error) = failed[0];
                throw new LauncherException(T.Invoke(
                    $"下载 {Path.GetFileName(item.Destination)} 失败：{error.Friendly()}（共 {failed.Count} 个文件未能下载，请检查网络或在设置中切换下载源）",
                    $"Failed to download {Path.GetFileName(item.Destination)}: {error.Friendly()} ({failed.Count} file(s) couldn't be downloaded; check your connection or switch the download source in Settings)"));
            }
            if (job != null) { job.FileFraction = 1; job.Speed = 0; }
        }
        finally
        {
            // Stops the ticker and waits for it, so it cannot overwrite the final progress values
            // after the method returns.
            monitorCts.Cancel();
            try { await monitor; }
            catch { }
            // Saved even when downloads failed, so stamps recorded for files that did succeed are
            // kept.
            VerifyCache.Shared.Save();
        }
    }

    private static async Task<List<(DownloadItem item, Exception error)>> Pass(
        IReadOnlyList<DownloadItem> items, int threads, int? attempts, DownloadCounter counter,
        CancellationToken ct)
    {
        var failed = new List<(DownloadItem, Exception)>();
        var failedGate = new object();
        var next = 0;
        // Never more workers than items and at least one; 16 threads with 3 items start 3 workers.
        var workers = Math.Max(1, Math.Min(threads, items.Count));
        await Task.WhenAll(Enumerable.Range(0, workers).Select(async _ =>
        {
            while (true)
            {
                // The increment hands each index to exactly one worker, and a worker stops once
                // the index passes the end.
                var i = Interlocked.Increment(ref next) - 1;
                if (i >= items.Count) break;
                var item = items[i];
                // Cancellation by the caller fails the whole pass, while any other exception is
                // collected so the remaining items keep downloading.
                try { await Fetch(item, counter, attempts, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) { lock (failedGate) failed.Add((item, e)); }
            }
        }));
        return failed;
    }

    // Cycles through the candidate URLs for up to `attempts` tries (default `url count × 2`, at least 4), waiting
    // `700 ms × min(attempt, 4)` before each retry.
    public static async Task Fetch(DownloadItem item, DownloadCounter counter = null, int? attempts = null,
        CancellationToken ct = default)
    {
        // Kept as the error when every candidate fails to parse as an absolute URL.
        Exception last = new LauncherException("No URL for " + Path.GetFileName(item.Destination));
        // With 3 URLs the default is 6 attempts; with 1 URL the minimum of 4 applies.
        var max = attempts ?? Math.Max(4, item.Urls.Count * 2);
        for (var k = 0; k < max; k++)
        {
            ct.ThrowIfCancellationRequested();
            // The wait grows from 700 ms to 1400 ms and 2100 ms, then stays at 2800 ms from the
            // fourth retry on.
            if (k > 0) await Task.Delay(Math.Min(k, 4) * 700, ct);
            var url = item.Urls[k % item.Urls.Count];
            // A malformed candidate still uses up one attempt, without logging.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
            if (LauncherSettings.Shared.DebugLog) Log.log("[Download] 开始 " + url);
            try
            {
                string tmp = null;
                try
                {
                    tmp = await DownloadEngine.Shared.Download(uri, counter, ct);
                    if (!string.IsNullOrEmpty(item.Sha1))
                    {
                        var got = Hash.Sha1File(tmp);
                        // The download is rejected when the file hash cannot be computed or
                        // differs from the expected one.
                        if (got == null || got != item.Sha1)
                            throw new LauncherException("SHA1 mismatch: " + Path.GetFileName(item.Destination));
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Destination));
                    // The old file is deleted first so the move can take its place.
                    if (File.Exists(item.Destination)) File.Delete(item.Destination);
                    File.Move(tmp, item.Destination);
                    if (!string.IsNullOrEmpty(item.Sha1)) // a verified file is recorded right away
                    {
                        var fi = new FileInfo(item.Destination);
                        // Uses the same stamp format as IsValid, so the next check of this file
                        // can skip hashing.
                        var mt = (long)(fi.LastWriteTimeUtc - DateTime.UnixEpoch).TotalSeconds;
                        VerifyCache.Shared.Set(item.Destination, $"{fi.Length}:{mt}:{item.Sha1}");
                    }
                    // Counted only after the file is in place, so Done counts completed files, not
                    // attempts.
                    counter?.FinishOne();
                    return;
                }
                finally
                {
                    // Whether none went wrong, failed (there could be multiple candidate URLs), existing temp files get cleared.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (CurseForgeException) { throw; } // Permanent failures (such as a forbidden download) need no retry.
            catch (Exception e)
            {
                // Timeouts and HTTP errors land here and are retried; the last one is named in the
                // final error.
                last = e;
                Log.log($"[Download] 下载失败（第 {k + 1} 次）{url}：{e.Friendly()}");
            }
        }
        throw new LauncherException(T.Invoke(
            "下载 " + Path.GetFileName(item.Destination) + " 失败：" + last.Friendly(),
            "Failed to download " + Path.GetFileName(item.Destination) + ": " + last.Friendly()));
    }
}
