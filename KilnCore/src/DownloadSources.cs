/*
 * Wraps the CurseForge v1 REST API to search projects, list and batch-resolve files and projects,
 * and match local files by fingerprint, turning the JSON into the shared Modrinth project and
 * version types. Every call goes through Send, which uses the official endpoint when the shared
 * settings hold an API key and otherwise tries the public proxy and then the mirror in turn.
 * ParseProject and ParseFile are the only places where JSON becomes model objects, and each
 * returns null when the id or slug/file name is missing. Fingerprint computes the hash values that
 * Match sends, and DownloadUrls and AuthenticateDownload prepare the actual file downloads.
 */
namespace Kiln.Core;

/// <summary>
/// CurseForge API client (api.curseforge.com/v1, classId-based). Gets an API key at
/// console.curseforge.com; without one it transparently forwards through a public CurseForge
/// API proxy. Used both for searching and
/// as the metadata source for CurseForge files in a Modrinth pack.
/// </summary>
public static class CurseForge
{
    /// <summary>
    /// Used alone when a key is configured; with no key, PublicProxy is tried first and Mirror
    /// second.
    /// </summary>
    const string Official = "https://api.curseforge.com";
    const string Mirror = "https://mod.mcimirror.top/curseforge";
    const string PublicProxy = "https://api.curse.tools";

    /// <summary>
    /// Any type other than Mod, ResourcePack or Shader maps to the modpack class, and PageUrl maps
    /// the same ids back to site sections.
    /// </summary>
    public static int ClassId(Modrinth.ProjectType type) => type switch
    {
        Modrinth.ProjectType.Mod => 6,
        Modrinth.ProjectType.ResourcePack => 12,
        Modrinth.ProjectType.Shader => 6552,
        _ => 4471   // Modpack
    };

    /// <summary>
    /// Matching ignores case, so "NeoForge" gives 6; unknown loaders give null and the caller then
    /// adds no loader filter.
    /// </summary>
    public static int? LoaderType(string loader) => loader.ToLowerInvariant() switch
    {
        "forge" => 1, "fabric" => 4, "quilt" => 5, "neoforge" => 6, _ => null
    };

    static Task<Json> Get(string path, CancellationToken ct = default)
        => Send(path, LauncherSettings.Shared.CurseforgeKey, "GET", null, ct);

    static Task<Json> Post(string path, Json body) => Send(path, LauncherSettings.Shared.CurseforgeKey, "POST", body.Data());

    /// <summary>
    /// The key is passed in rather than read from settings so that CheckConnection can test a key
    /// before it is saved. Success means HTTP 200 with a "data" member; anything else throws a
    /// CurseForgeException or, from the last URL, an HttpRequestException.
    /// </summary>
    static async Task<Json> Send(string path, string apiKey, string method, byte[]? body, CancellationToken ct = default)
    {
        var key = apiKey.Trim();
        var official = key.Length > 0;
        var headers = official ? new Dictionary<string, string> { ["x-api-key"] = key } : null;
        var urls = official
            ? [Official + path]
            : new[] { PublicProxy + path, Mirror + path };
        for (int i = 0; i < urls.Length; i++)
        {
            try
            {
                var (status, res) = await Net.request(urls[i], method, body, body is null ? null : "application/json", headers, ct);
                if (status != 200)
                {
                    // Falling through to the next URL only happens in proxy mode and only for
                    // auth, rate-limit and gateway statuses; a 404 from the proxy throws at once
                    // instead of asking the mirror.
                    bool fallback = !official && i + 1 < urls.Length
                        && status is 401 or 403 or 429 or 502 or 503 or 504;
                    if (fallback) continue;
                    throw ServiceError(status, official);
                }
                if (!res["data"].Exists) throw new CurseForgeException(T.Invoke("CurseForge 返回了无法识别的响应，请稍后重试。", "CurseForge returned an invalid response; retry later."));
                return res;
            }
            catch (HttpRequestException) when (i + 1 < urls.Length) { continue; }
        }
        throw ServiceError(503, official);
    }

    /// Minimal application-authenticated endpoint used to verify a user's own API key.
    public static Task CheckConnection(string apiKey, CancellationToken ct = default)
        => Send("/v1/mods/238222", apiKey, "GET", null, ct);

    /// <summary>
    /// The 502–504 case applies only without a key; with a key those statuses fall to the generic
    /// message that shows the HTTP code.
    /// </summary>
    public static CurseForgeException ServiceError(int status, bool official) => new(status switch
    {
        401 or 403 => official
            ? T.Invoke("CurseForge API 密钥无效或无权访问。请在设置 → 下载中检查密钥。", "The CurseForge API key is invalid or lacks access. Check Settings → Downloads.")
            : T.Invoke("CurseForge 镜像拒绝访问。请在设置 → 下载中配置自己的官方 API 密钥。", "The CurseForge mirror denied access. Configure your own official API key in Settings → Downloads."),
        429 => T.Invoke("CurseForge 请求过于频繁，请稍后重试。", "CurseForge rate limit reached. Retry later."),
        404 => T.Invoke("CurseForge 项目或文件已不存在。", "This CurseForge project or file no longer exists."),
        502 or 503 or 504 when !official => T.Invoke("CurseForge 公共代理暂时不可用。可稍后重试，或在设置 → 下载中配置官方 API 密钥。", "The public CurseForge services are unavailable. Retry later or configure an official API key in Settings → Downloads."),
        _ => T.Invoke($"CurseForge 服务暂时不可用（HTTP {status}），请稍后重试。", $"CurseForge is unavailable (HTTP {status}); retry later.")
    });

    /// Applies the official CDN authentication only to CurseForge's first-party HTTPS CDNs.
    public static void AuthenticateDownload(HttpRequestMessage request, string apiKey)
    {
        // Removing the header first means a request that was reused or redirected to another host
        // never keeps a key from earlier.
        request.Headers.Remove("x-api-key");
        var url = request.RequestUri;
        // Plain HTTP, a missing URI or a blank key all leave the request without the header.
        if (url is null || url.Scheme != "https" || apiKey.Trim().Length == 0) return;
        var host = url.Host;
        if (host is "edge.forgecdn.net" or "mediafilez.forgecdn.net" or "mediafiles.forgecdn.net")
            request.Headers.TryAddWithoutValidation("x-api-key", apiKey.Trim());
    }

    /// <summary>
    /// Only values are escaped; keys are sent as written, so callers must pass plain ASCII names.
    /// </summary>
    static string Query(IReadOnlyList<(string, string)> items)
        => string.Join("&", items.Select(i => i.Item1 + "=" + Uri.EscapeDataString(i.Item2)));

    /// <summary>
    /// The offset is sent as the result index, with pages of 30, and search results are then
    /// reordered locally by how closely the title matches the text.
    /// </summary>
    public static async Task<IReadOnlyList<Modrinth.Project>> Search(string text, Modrinth.ProjectType type, string? gameVersion, string? loader, int offset = 0, CancellationToken ct = default)
    {
        var q = new List<(string, string)>
        {
            ("gameId", "432"), ("classId", $"{ClassId(type)}"), ("searchFilter", text),
            ("sortField", "2"), ("sortOrder", "desc"), ("index", $"{offset}"), ("pageSize", "30")
        };
        if (!string.IsNullOrEmpty(gameVersion)) q.Add(("gameVersion", gameVersion));
        // Loader filtering is applied only to mods and modpacks; resource packs and shaders ignore
        // the loader argument.
        if ((type == Modrinth.ProjectType.Mod || type == Modrinth.ProjectType.Modpack) && loader is not null)
        {
            if (LoaderType(loader) is int lt) q.Add(("modLoaderType", $"{lt}"));
        }
        var res = await Get("/v1/mods/search?" + Query(q), ct);
        var results = res["data"].Array.Select(ParseProject).Where(p => p is not null).Select(p => p!).ToList();
        string key = text.ToLowerInvariant().Trim();
        if (key.Length == 0) return results;
        // For text "jei", the title "JEI" scores 3, "Jei Addons" 2 and "More JEI" 1; the text
        // "just enough" also scores 3 when the slug is "just-enough".
        int Relevance(Modrinth.Project p)
        {
            string title = p.TitleText.ToLowerInvariant();
            if (title == key || p.Slug == key.Replace(' ', '-')) return 3;
            if (title.StartsWith(key, StringComparison.Ordinal)) return 2;
            return title.Contains(key, StringComparison.Ordinal) ? 1 : 0;
        }
        // Sorting on the original index after relevance keeps the server's order within each
        // score.
        return results.Select((p, i) => (p, i)).OrderByDescending(x => Relevance(x.p)).ThenBy(x => x.i).Select(x => x.p).ToList();
    }

    public static Modrinth.Project? ParseProject(Json m)
    {
        // Returning null for entries without a numeric id or a slug lets callers filter them out
        // instead of failing the whole list.
        if (m["id"].Int is not long id || m["slug"].String is not string slug) return null;
        return new Modrinth.Project
        {
            Id = $"cf-{id}", Slug = slug,
            TitleText = m["name"].String ?? slug,
            Description = m["summary"].String ?? "",
            IconUrl = m["logo"]["thumbnailUrl"].String,
            Downloads = m["downloadCount"].Int ?? 0,
            Categories = m["categories"].Array.Select(c => c["name"].String ?? "").Where(s => s.Length > 0).ToList(),
            SourceKind = Modrinth.Source.CurseForge,
            PageUrl = m["links"]["websiteUrl"].String
        };
    }

    /// Latest files (= versions) for a project, optionally narrowed to a game version / loader.
    public static async Task<IReadOnlyList<Modrinth.Version>> Files(Modrinth.Project project, string? gameVersion, string? loader)
    {
        // At most 50 files are requested, and the list is then sorted newest first on the client.
        string id = project.Id.Replace("cf-", "");
        var q = new List<(string, string)> { ("pageSize", "50") };
        if (!string.IsNullOrEmpty(gameVersion)) q.Add(("gameVersion", gameVersion));
        if (loader is not null && LoaderType(loader) is int lt) q.Add(("modLoaderType", $"{lt}"));
        var res = await Get("/v1/mods/" + id + "/files?" + Query(q));
        return res["data"].Array.Select(ParseFile).Where(v => v is not null)
            .Select(v => v!).OrderByDescending(v => v.Published).ToList();
    }

    public static Modrinth.Version? ParseFile(Json f)
    {
        if (f["id"].Int is not long fileId || f["fileName"].String is not string fileName) return null;
        // Only these four names count as loaders; other non-numeric tags in the list are dropped
        // from both lists.
        var loaders = new HashSet<string> { "forge", "neoforge", "fabric", "quilt" };
        // CurseForge returns game versions and loaders mixed in one list.
        var all = f["gameVersions"].Array.Select(t => t.String ?? "").Where(s => s.Length > 0).ToList();
        string url = f["downloadUrl"].String ?? "";   // null for third-party-blocked files
        var version = new Modrinth.Version
        {
            Id = $"{fileId}",
            Name = f["displayName"].String ?? fileName,
            Number = fileName,
            GameVersions = all.Where(t => t.Length > 0 && char.IsDigit(t[0])).ToList(),
            Loaders = all.Select(t => t.ToLowerInvariant()).Where(loaders.Contains).ToList(),
            FileUrl = url, FileName = fileName,
            Sha1 = f["hashes"].Array.FirstOrDefault(h => h["algo"].Int == 1)["value"].String,
            Size = (long?)f["fileLength"].Double,
            Published = ParseDate(f["fileDate"].String) ?? DateTime.UnixEpoch,
            Blocked = url.Length == 0,
            SourceKind = Modrinth.Source.CurseForge,
            ProjectId = f["modId"].Int is long modId ? $"cf-{modId}" : ""
        };
        foreach (var d in f["dependencies"].Array)
        {
            if (d["modId"].Int is not long depId || d["relationType"].Int is not long rel) continue;
            // Only relation types 2 and 3 are kept, and the flag passed is true only for 3.
            if (rel is 3 or 2)
                version.Dependencies.Add(new Modrinth.Dependency($"cf-{depId}", null, rel == 3));
        }
        return version;
    }

    static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // The invariant culture keeps parsing independent of the user's locale, and the result is
        // converted to UTC.
        return DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var v) ? v.UtcDateTime : null;
    }

    /// Batch-resolve file ids (e.g. from a CurseForge-format manifest) to versions with URLs.
    public static async Task<Dictionary<int, Modrinth.Version>> FilesByIds(IReadOnlyList<int> ids)
    {
        var result = new Dictionary<int, Modrinth.Version>();
        if (ids.Count == 0) return result;
        // Ids are posted in chunks of 500, so 1200 ids cost three requests of 500, 500 and 200; a
        // repeated id just overwrites its earlier entry.
        for (int start = 0; start < ids.Count; start += 500)
        {
            var chunk = ids.Skip(start).Take(500).ToList();
            var res = await Post("/v1/mods/files", Json.From(new Dictionary<string, Json>
            {
                ["fileIds"] = Json.From(chunk.Select(i => Json.Of(i)).ToList())
            }));
            foreach (var f in res["data"].Array)
                if (f["id"].Int is long fid && ParseFile(f) is { } v) result[(int)fid] = v;
        }
        return result;
    }

    /// Batch-resolve project ids to projects (title/icon/type) for the pack editor.
    public static async Task<Dictionary<int, (Modrinth.Project project, int classId)>> ProjectsByIds(IReadOnlyList<int> ids)
    {
        var result = new Dictionary<int, (Modrinth.Project, int)>();
        if (ids.Count == 0) return result;
        // All ids go in a single request with no chunking, unlike FilesByIds.
        var res = await Post("/v1/mods", Json.From(new Dictionary<string, Json>
        {
            ["modIds"] = Json.From(ids.Select(i => Json.Of(i)).ToList())
        }));
        foreach (var m in res["data"].Array)
            if (m["id"].Int is long mid && ParseProject(m) is { } p)
                result[(int)mid] = (p, (int)(m["classId"].Int ?? 6));
        return result;
    }

    /// Match files by their CurseForge fingerprints (normalized murmur2, seed 1).
    public static async Task<Dictionary<uint, Modrinth.Version>> Match(IReadOnlyList<uint> fingerprints)
    {
        var result = new Dictionary<uint, Modrinth.Version>();
        if (fingerprints.Count == 0) return result;
        // 432 = Minecraft.
        var res = await Post("/v1/fingerprints/432", Json.From(new Dictionary<string, Json>
        {
            ["fingerprints"] = Json.From(fingerprints.Select(fp => Json.Of(fp)).ToList())
        }));
        foreach (var m in res["data"]["exactMatches"].Array)
        {
            var f = m["file"];
            // The fingerprint comes back as a JSON number and is cast back to uint so it matches
            // the keys callers hashed with Fingerprint.
            if (f["fileFingerprint"].Double is { } fp && ParseFile(f) is { } v) result[(uint)fp] = v;
        }
        return result;
    }

    /// Standard MurmurHash2 (x86, 32-bit) over the CurseForge-normalized file bytes
    /// (whitespace bytes 9/10/13/32 removed), as required by the fingerprint API.
    public static uint Fingerprint(byte[] data)
    {
        // Whitespace bytes are dropped before hashing, so a file and a copy that differs only in
        // those bytes give the same value.
        var clean = data.Where(b => b != 9 && b != 10 && b != 13 && b != 32).ToArray();
        int len = clean.Length;
        const uint m = 0x5bd1e995, seed = 1;
        uint h = seed ^ (uint)len;
        int i = 0;
        while (i + 4 <= len)
        {
            // Blocks are read little-endian: bytes 01 02 03 04 form k = 0x04030201.
            uint k = (uint)(clean[i] | (clean[i + 1] << 8) | (clean[i + 2] << 16) | (clean[i + 3] << 24));
            k *= m; k ^= k >> 24; k *= m;
            h *= m; h ^= k;
            i += 4;
        }
        // With 6 clean bytes, one block is consumed and rest is 2, so bytes i+1 and i are mixed in
        // before the final multiply.
        int rest = len - i;
        if (rest >= 3) h ^= (uint)clean[i + 2] << 16;
        if (rest >= 2) h ^= (uint)clean[i + 1] << 8;
        if (rest >= 1) { h ^= clean[i]; h *= m; }
        h ^= h >> 13; h *= m; h ^= h >> 15;
        return h;
    }

    /// Project page on curseforge.com (classId → section).
    public static string PageUrl(int classId, string slug)
    {
        // Unknown class ids fall back to the mods section.
        string section = classId switch { 12 => "texture-packs", 6552 => "shaders", 4471 => "modpacks", _ => "mc-mods" };
        return $"https://www.curseforge.com/minecraft/{section}/{slug}";
    }

    /// Download URLs for a file: the original, plus a mirror for files on the forgecdn edge CDN.
    public static IReadOnlyList<string> DownloadUrls(Modrinth.Version v)
    {
        // Blocked files have an empty URL and so produce an empty list.
        if (v.FileUrl.Length == 0) return [];
        var list = new List<string> { v.FileUrl };
        const string cdn = "https://edge.forgecdn.net/";
        int idx = v.FileUrl.IndexOf(cdn, StringComparison.Ordinal);
        // The mirror URL keeps the path after the edge CDN prefix, and it comes after the original
        // so callers can try it second.
        if (idx >= 0) list.Add("https://mod.mcimirror.top/" + v.FileUrl[(idx + cdn.Length)..]);
        return list;
    }
}

/// <summary>
/// Carries the user-facing message built by ServiceError or by Send for a response without "data".
/// </summary>
public sealed class CurseForgeException : Exception
{
    public CurseForgeException(string message) : base(message) { }
}
