/*
 * Downloads Mojang's version manifest, turns each entry into a RemoteVersion, and keeps the result
 * for the whole process in a static field guarded by a lock. Find checks that cache first and
 * forces one refetch only when the id is missing. RemoteVersion.Kind tests April Fools ids before
 * the type string, so a "snapshot" entry like "24w14potato" becomes AprilFool.
 */
using System.Globalization;

namespace Kiln.Core;

public sealed record RemoteVersion(
    string Id,
    string Type,
    string Url,
    string Sha1,
    DateTime ReleaseTime)
{
    /// <summary>版本分类（Kotlin: <c>kind</c> getter）。</summary>
    public McVersionKind Kind => McVersionKinds.IsAprilFool(Id) ? McVersionKind.AprilFool : Type switch
    {
        "release" => McVersionKind.Release,
        "snapshot" or "pending" => McVersionKind.Snapshot,
        _ => McVersionKind.Old,
    };
}

/// <summary>Minecraft 官方版本清单（Kotlin:VersionManifest.kt）</summary>
public static class VersionManifest
{
    public const string Url = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    /// <summary>每次启动都要问版本，这份数据一个会话里不会变 —— 只拉一次。</summary>
    private static Result? _cached;
    private static readonly object Gate = new();

    /// <summary>
    /// 拉取版本清单（缓存）。网络/解析失败向上抛，调用方自行处理
    /// （Kotlin: <c>fetch(force: Boolean = false)</c>）。
    /// </summary>
    public static async Task<Result> Fetch(bool force = false)
    {
        // The lock covers only the cache read and the later write, not the await. Two concurrent
        // calls may both download, and whichever finishes last overwrites the cache.
        lock (Gate) if (!force && _cached != null) return _cached;

        var json = await Net.json(Url, Net.Kind.VersionList);

        var versions = new List<RemoteVersion>();
        foreach (var v in json["versions"].Array)
        {
            var id = v["id"].String;
            var url = v["url"].String;
            // Entries without an id or url are dropped. A missing type defaults to "release", and
            // a missing or unparsable releaseTime becomes the Unix epoch.
            if (id == null || url == null) continue;
            versions.Add(new RemoteVersion(
                Id: id,
                Type: v["type"].String ?? "release",
                Url: url,
                Sha1: v["sha1"].String,
                ReleaseTime: ParseDate(v["releaseTime"].String) ?? DateTime.UnixEpoch));
        }

        var result = new Result(
            LatestRelease: json["latest"]["release"].String,
            LatestSnapshot: json["latest"]["snapshot"].String,
            Versions: versions);

        lock (Gate) _cached = result;
        return result;
    }

    /// <summary>按 id 查官方清单（先查缓存，找不到再强制重新拉取一次）。</summary>
    public static async Task<RemoteVersion> Find(string id)
    {
        var cached = (await Fetch()).Versions.FirstOrDefault(v => v.Id == id);
        if (cached != null) return cached;
        // 缓存里没有（可能是新发布的版本），才强制重新拉取一次。
        var fresh = (await Fetch(force: true)).Versions.FirstOrDefault(v => v.Id == id);
        if (fresh != null) return fresh;
        // Reached only after a forced refetch also lacks the id, so every lookup of an unknown id
        // costs a network request.
        throw new LauncherException(T.Invoke("在版本列表中找不到 " + id, $"Version {id} was not found in the version list"));
    }

    /// <summary>宽松解析 ISO 8601 日期，解析失败返回 null。</summary>
    internal static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // "2024-01-01T00:00:00+02:00" yields 2023-12-31 22:00 UTC. A string with no offset is read
        // as local time under DateTimeStyles.None.
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var dto)
            ? dto.UtcDateTime
            : null;
    }

    public sealed record Result(
        string? LatestRelease,
        string? LatestSnapshot,
        IReadOnlyList<RemoteVersion> Versions);
}
