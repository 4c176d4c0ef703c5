/*
 * Wraps the Modrinth v2 web API: it builds query URLs or JSON POST bodies, fetches them through
 * Net, and maps the returned JSON into Project and Version objects. CompatibleLoaders widens a
 * loader filter so quilt also matches fabric, and Search, Projects, Versions and LatestByHash all
 * route their loader through it. ParseVersion turns one version record into a Version and is
 * shared by Versions, VersionById and LatestByHash, while VersionsByHash hands back raw JSON. The
 * class holds no mutable state, so calls are independent and need no ordering.
 */
namespace Kiln.Core;

/// <summary>Modrinth 公共 API v2 客户端。</summary>
public static class Modrinth
{
    /// <summary>
    /// Only Search builds its URL from this constant; the other methods write the base address
    /// inline.
    /// </summary>
    public const string Api = "https://api.modrinth.com/v2";

    /// <summary>
    /// One project as shown in the catalog, filled by Search, Projects or ProjectsByIds from the
    /// API's JSON fields.
    /// </summary>
    public sealed class Project
    {
        public string Id = "", Slug = "", TitleText = "", Description = "";
        public string? IconUrl;
        public long Downloads;
        public List<string> Categories = new();
        public Source SourceKind;
        public string? PageUrl;
    }

    /// <summary>
    /// One downloadable version; FileUrl, FileName, Sha1 and Size all describe the single file that
    /// ParseVersion picks.
    /// </summary>
    public sealed class Version
    {
        public string Id = "", Name = "", Number = "";
        public List<string> GameVersions = new(), Loaders = new();
        public string FileUrl = "", FileName = "";
        public string? Sha1;
        public long? Size;
        public DateTime Published;
        public string ProjectId = "";
        public List<Dependency> Dependencies = new();
        public bool Blocked;
        public Source SourceKind;
    }

    /// <summary>
    /// VersionId is null when the dependency pins no version; Required is true only for "required",
    /// with "optional" giving false.
    /// </summary>
    public sealed record Dependency(string ProjectId, string? VersionId, bool Required);

    public enum ProjectType { Mod, ResourcePack, Shader, Modpack }
    public enum Source { Modrinth, CurseForge }

    // —— 目录展示工具 ——
    public static string Id(this ProjectType t) => t switch { ProjectType.Mod => "mod", ProjectType.ResourcePack => "resourcepack", ProjectType.Shader => "shader", _ => "modpack" };
    public static string Title(this ProjectType t) => t switch { ProjectType.Mod => "Mod", ProjectType.ResourcePack => T.Invoke("资源包", "Resource packs"), ProjectType.Shader => T.Invoke("光影", "Shaders"), _ => T.Invoke("整合包", "Modpacks") };
    /// <summary>
    /// Modpack has no target folder here and maps to an empty string.
    /// </summary>
    public static string Folder(this ProjectType t) => t switch { ProjectType.Mod => "mods", ProjectType.ResourcePack => "resourcepacks", ProjectType.Shader => "shaderpacks", _ => "" };
    /// <summary>
    /// Percent-escapes a value so it can sit inside a query string, used on whole JSON arrays as
    /// well as plain text.
    /// </summary>
    internal static string Encode(string v) => Uri.EscapeDataString(v);

    /// <summary>
    /// 加载器兼容列表。Quilt 能读取 Fabric 模组，因此 <c>quilt</c> 同时接受标记为 Fabric 的模组。
    /// 返回加载器从专属到宽松的排序列表。
    /// </summary>
    public static IReadOnlyList<string> CompatibleLoaders(string loader)
    {
        // Lowercasing makes "Quilt" and "QUILT" behave like "quilt"; any other loader, e.g.
        // "Forge", comes back alone as { "forge" }.
        string l = loader.ToLowerInvariant();
        return l == "quilt" ? new[] { "quilt", "fabric" } : new[] { l };
    }

    /// <summary>条件筛选 API 搜索；<c>offset</c> 用于「加载更多」分页。</summary>
    public static async Task<IReadOnlyList<Project>> Search(string query, ProjectType type, string? gameVersion, string? loader, int offset = 0, CancellationToken ct = default)
    {
        // Each inner array is one facet group; groups are combined with AND and values inside a
        // group with OR, so a quilt Mod search sends
        // [["project_type:mod"],["categories:quilt","categories:fabric"]].
        List<string> f = new() { "[\"project_type:" + type.Id() + "\"]" };
        if (!string.IsNullOrEmpty(gameVersion)) f.Add("[\"versions:" + gameVersion + "\"]");
        // 加载器按兼容列表宽松筛选，使 quilt 也能搜到 Fabric 生态模组。
        if (type == ProjectType.Mod || type == ProjectType.Modpack)
            if (!string.IsNullOrEmpty(loader)) f.Add("[" + string.Join(",", CompatibleLoaders(loader).Select(l => "\"categories:" + l + "\"")) + "]");
        // Page size is fixed at 30, so "load more" should pass offsets 0, 30, 60 and so on.
        string url = $"{Api}/search?query={Encode(query)}&limit=30&offset={offset}&index=relevance&facets={Encode("[" + string.Join(",", f) + "]")}";
        Json o = await Net.json(new[] { url }, ct);
        var list = new List<Project>();
        // Hits without project_id are skipped; slug and title fall back to the id when absent.
        foreach (Json h in o["hits"].Array)
            if (h["project_id"].String is { } id)
                list.Add(new Project { Id = id, Slug = h["slug"].String ?? id, TitleText = h["title"].String ?? id,
                    Description = h["description"].String ?? "", IconUrl = h["icon_url"].String,
                    Downloads = h["downloads"].Int ?? 0, Categories = h["categories"].Array.Select(c => c.String ?? "").Where(s => s.Length > 0).ToList() });
        return list;
    }

    /// <summary>按项目 id 或 slug 批量查详情，支持 id 和 slug 混用。</summary>
    public static async Task<IReadOnlyList<Project>> Projects(IReadOnlyList<string> slugs, string? gameVersion, string? loader, CancellationToken ct = default)
    {
        // An empty input returns at once without a request.
        if (slugs.Count == 0) return Array.Empty<Project>();
        // Only the first 60 inputs are requested, so later inputs can only appear in the result if
        // they repeat one of those.
        string ids = "[" + string.Join(",", slugs.Take(60).Select(s => "\"" + s + "\"")) + "]";
        Json o = await Net.json(new[] { "https://api.modrinth.com/v2/projects?ids=" + Encode(ids) }, ct);
        // A null loader leaves allowed null, which turns the loader check off.
        var allowed = loader != null ? new HashSet<string>(CompatibleLoaders(loader)) : null;
        var bySlug = new Dictionary<string, Project>();
        foreach (Json p in o.Array)
        {
            if (p["id"].String is not { } id || p["slug"].String is not { } slug) continue;
            // With a loader given, a project whose loader list is empty or shares no entry with
            // CompatibleLoaders is skipped, since All is true on an empty list.
            List<string> ldr = p["loaders"].Array.Select(l => l.String ?? "").Where(s => s.Length > 0).ToList();
            // The game version filter runs here on the client and needs an exact string match in
            // game_versions.
            if (!string.IsNullOrEmpty(gameVersion) && !p["game_versions"].Array.Select(g => g.String).Contains(gameVersion)) continue;
            // 与搜索一致地走宽松筛选（例如 quilt 也接受 fabric 生态模组）
            if (allowed != null && ldr.All(l => !allowed.Contains(l))) continue;
            // Storing the project under both slug and id lets either input form resolve; unlike
            // Search, the loaders are appended to Categories.
            bySlug[slug] = bySlug[id] = new Project { Id = id, Slug = slug, TitleText = p["title"].String ?? slug,
                Description = p["description"].String ?? "", IconUrl = p["icon_url"].String,
                Downloads = p["downloads"].Int ?? 0,
                Categories = p["categories"].Array.Select(c => c.String ?? "").Where(s => s.Length > 0).Concat(ldr).ToList() };
        }
        // The output follows the caller's order. An input appears only if it equals a returned
        // slug or id, and a repeated input appears again each time.
        return slugs.Where(bySlug.ContainsKey).Select(s => bySlug[s]).ToList();  // 保留传入顺序
    }

    /// <summary>
    /// Fetches a project's versions, filtered on the server by the exact game version and the
    /// compatible loader set.
    /// </summary>
    public static async Task<IReadOnlyList<Version>> Versions(string projectId, string? gameVersion, string? loader)
    {
        string url = "https://api.modrinth.com/v2/project/" + projectId + "/version";
        var qs = new List<string>();
        if (!string.IsNullOrEmpty(gameVersion)) qs.Add("game_versions=" + Encode("[\"" + gameVersion + "\"]"));
        // /version 会做精确匹配；放宽到兼容加载器的并集，quilt 才能拿到标记为 fabric 的版本
        if (!string.IsNullOrEmpty(loader)) qs.Add("loaders=" + Encode("[" + string.Join(",", CompatibleLoaders(loader).Select(l => "\"" + l + "\"")) + "]"));
        // The query string is only added when at least one filter is present.
        if (qs.Count > 0) url += "?" + string.Join("&", qs);
        Json o = await Net.json(new[] { url });
        // Records that ParseVersion rejects come back as null and are dropped.
        return o.Array.Select(ParseVersion).Where(v => v != null).Select(v => v!).ToList();
    }

    /// <summary>按版本 id 单独查一个版本。</summary>
    public static async Task<Version?> VersionById(string id)
        => ParseVersion(await Net.json(new[] { "https://api.modrinth.com/v2/version/" + id }));

    /// <summary>
    /// Returns null when the record has no id or the chosen file has no url.
    /// </summary>
    public static Version? ParseVersion(Json v)
    {
        IReadOnlyList<Json> files = v["files"].Array;
        if (v["id"].String is not { } id) return null;
        Json f = files.FirstOrDefault(f => f["primary"].Bool == true);
        // If no file is flagged primary, the first file is used instead.
        if (!f.Exists) f = files.FirstOrDefault();
        if (f["url"].String is not { } url) return null;
        // FileName falls back to the last URL path segment, then to the version id; Published
        // falls back to the Unix epoch when the date is missing or unparsable.
        var ver = new Version
        {
            Id = id, Name = v["name"].String ?? "", Number = v["version_number"].String ?? "",
            GameVersions = v["game_versions"].Array.Select(g => g.String ?? "").Where(s => s.Length > 0).ToList(),
            Loaders = v["loaders"].Array.Select(l => l.String ?? "").Where(s => s.Length > 0).ToList(),
            FileUrl = url, FileName = f["filename"].String ?? (Uri.TryCreate(url, UriKind.Absolute, out Uri? u) ? u.Segments[^1] : id),
            Sha1 = f["hashes"]["sha1"].String, Size = (long?)f["size"].Double,
            Published = ParseDate(v["date_published"].String) ?? DateTime.UnixEpoch,
            ProjectId = v["project_id"].String ?? "",
        };
        // Only "required" and "optional" dependencies are kept, and entries without a project_id
        // are skipped.
        foreach (Json d in v["dependencies"].Array)
            if (d["dependency_type"].String is var t && (t == "required" || t == "optional"))
                if (d["project_id"].String is { } pid)
                    ver.Dependencies.Add(new Dependency(pid, d["version_id"].String, t == "required"));
        return ver;
    }

    /// <summary>
    /// Parses with the invariant culture and converts to UTC; empty or unparsable input yields
    /// null.
    /// </summary>
    private static DateTime? ParseDate(string? s) => string.IsNullOrEmpty(s) ? null
        : System.DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d.UtcDateTime : null;

    /// <summary>一次批量请求 sha1→版本 文件映射。</summary>
    public static async Task<Dictionary<string, Json>> VersionsByHash(IReadOnlyList<string> sha1s, CancellationToken ct = default)
    {
        // An empty list returns an empty map without any request.
        if (sha1s.Count == 0) return new();
        // Sends {"hashes":[...],"algorithm":"sha1"} as the POST body.
        byte[] body = Json.From(new Dictionary<string, Json> { ["hashes"] = Json.From(sha1s.Select(Json.Of).ToList()), ["algorithm"] = Json.Of("sha1") }).Data();
        (int code, Json o) = await Net.request("https://api.modrinth.com/v2/version_files", "POST", body, "application/json", ct: ct);
        // Any status other than 200 becomes a LauncherException that carries the code.
        if (code != 200) throw new LauncherException($"Modrinth HTTP {code}");
        // Keys are the hashes the API matched; unmatched hashes are simply absent.
        return o.Object.ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>按“当前实例的游戏版本 + 加载器”查 sha1 的最新兼容版本（更新检查用）。</summary>
    public static async Task<Dictionary<string, Version>> LatestByHash(IReadOnlyList<string> sha1s, string gameVersion, string? loader)
    {
        if (sha1s.Count == 0) return new();
        // Same hash body as VersionsByHash, plus a one-element game_versions list so the server
        // picks the newest version for that game version.
        var body = new Dictionary<string, Json> { ["hashes"] = Json.From(sha1s.Select(Json.Of).ToList()), ["algorithm"] = Json.Of("sha1"),
            ["game_versions"] = Json.From(new[] { Json.Of(gameVersion) }) };
        if (loader != null) body["loaders"] = Json.From(CompatibleLoaders(loader).Select(Json.Of).ToList());
        (int code, Json o) = await Net.request("https://api.modrinth.com/v2/version_files/update", "POST", Json.From(body).Data(), "application/json");
        if (code != 200) throw new LauncherException($"Modrinth HTTP {code}");
        var r = new Dictionary<string, Version>();
        // A hash missing from the result means no match or a record ParseVersion rejected.
        foreach ((string hash, Json v) in o.Object)
            if (ParseVersion(v) is { } ver) r[hash] = ver;
        return r;
    }

    /// <summary>用项目 ID 批量取详情（每次请求最多 80 个）。</summary>
    public static async Task<IReadOnlyList<Project>> ProjectsByIds(IReadOnlyList<string> ids)
    {
        var result = new List<Project>();
        if (ids.Count == 0) return result;
        // Requests go out in chunks of 80 in sequence, e.g. 170 ids take three requests of 80, 80
        // and 10.
        for (int start = 0; start < ids.Count; start += 80)
        {
            List<string> chunk = ids.Skip(start).Take(80).ToList();
            string body = "[" + string.Join(",", chunk.Select(i => "\"" + i + "\"")) + "]";
            Json o = await Net.json(new[] { "https://api.modrinth.com/v2/projects?ids=" + Encode(body) });
            // No game version or loader filter applies here; records without id or slug are
            // dropped and results keep the API's order per chunk.
            foreach (Json p in o.Array)
                if (p["id"].String is { } id && p["slug"].String is { } slug)
                    result.Add(new Project { Id = id, Slug = slug, TitleText = p["title"].String ?? slug,
                        Description = p["description"].String ?? "", IconUrl = p["icon_url"].String,
                        Downloads = p["downloads"].Int ?? 0,
                        Categories = p["categories"].Array.Select(c => c.String ?? "").Where(s => s.Length > 0).ToList() });
        }
        return result;
    }
}
