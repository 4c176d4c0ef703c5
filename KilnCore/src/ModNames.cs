namespace Kiln.Core;

/// <summary>
/// Chinese names and search aliases of mods, keyed by Modrinth slug. The table ships inside the
/// launcher (<see cref="ModNamesEmbedded"/>); <see cref="Refresh"/> fetches the maintained copy and
/// keeps it in the cache folder, so a later start has the newer names even offline.
/// </summary>
public sealed class ModNames
{
    public static readonly ModNames Shared = new();

    const string Source = "https://raw.githubusercontent.com/Ixletra/Kiln-Windows/main/mod-names.json";
    static readonly string CacheFile = Path.Combine(Paths.Cache, "mod-names.json");

    sealed record Names(string Zh, IReadOnlyList<string> Aliases);

    // Replaced as a whole by Refresh, so readers on the UI thread always see one complete table.
    volatile Dictionary<string, Names> _table;

    ModNames()
    {
        Dictionary<string, Names>? cached = null;
        try { if (File.Exists(CacheFile)) cached = Parse(Json.Parse(File.ReadAllBytes(CacheFile))); }
        catch { }
        _table = cached ?? Parse(Json.Parse(ModNamesEmbedded.Json))!;
    }

    /// <summary>A table without schema 1 or its "mods" object is refused, so a bad download never replaces a good table.</summary>
    static Dictionary<string, Names>? Parse(Json doc)
    {
        if (doc["schema"].Int != 1 || doc["mods"].Kind != JsonKind.Object) return null;
        var table = new Dictionary<string, Names>();
        foreach (var (slug, entry) in doc["mods"].Object)
            if (entry["zh"].String is { Length: > 0 } zh)
                table[slug.ToLowerInvariant()] = new Names(zh, entry["aliases"].Array.Select(a => a.String ?? "").Where(a => a.Length > 0).ToList());
        return table;
    }

    /// <summary>Fetches the maintained table; any failure keeps the table in use (the cached or the embedded one).</summary>
    public async Task Refresh()
    {
        try
        {
            var data = await Net.data([Source]);
            if (Parse(Json.Parse(data)) is not { } table) return;
            _table = table;
            File.WriteAllBytes(CacheFile, data);
        }
        catch (Exception e) { Log.log("[ModNames] 更新中文名表失败：" + e.Friendly()); }
    }

    public string? Chinese(string slug) => _table.TryGetValue(slug.ToLowerInvariant(), out var n) ? n.Zh : null;

    /// <summary>Slugs whose Chinese name or an alias contains the query, exact matches first.</summary>
    public IEnumerable<string> Search(string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return [];
        return _table
            .Select(kv => (Slug: kv.Key, Texts: kv.Value.Aliases.Prepend(kv.Value.Zh).ToList()))
            .Where(x => x.Texts.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(x => x.Texts.Any(t => t.Equals(q, StringComparison.OrdinalIgnoreCase)) ? 0 : 1)
            .Select(x => x.Slug)
            .ToList();
    }
}
