using System.Net.Http;
using System.Net.Sockets;

namespace Kiln.Core;

/// <summary>
/// Deep-link actions.
/// </summary>
public sealed record LaunchLink(
    LauncherAction Action,
    string? Instance = null,
    string? World = null,
    string? Server = null)
{
    /// <summary>
    /// Parses a <c>kiln://…</c> deep link. Recognised paths: <c>launch[/Name]</c> or
    /// <c>play[/Name]</c> (<c>?instance=</c>), <c>show</c>, <c>log</c>, <c>tasks</c>, plus
    /// world/server parameters.
    /// </summary>
    public static LaunchLink? Parse(string value)
    {
        if (value.Length > 8192) return null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals("kiln", StringComparison.OrdinalIgnoreCase)) return null;

        // Empty strings become null, so an absent parameter and a blank one look the same to
        // callers.
        string? Nonempty(string? s) => string.IsNullOrEmpty(s) ? null : s;

        if (uri.Host.Equals("tasks", StringComparison.OrdinalIgnoreCase))
            return new LaunchLink(LauncherAction.Tasks);
        if (uri.Host.Equals("log", StringComparison.OrdinalIgnoreCase))
            return new LaunchLink(LauncherAction.Log);
        if (uri.Host.Equals("show", StringComparison.OrdinalIgnoreCase))
            return new LaunchLink(LauncherAction.Show);
        if (!uri.Host.Equals("launch", StringComparison.OrdinalIgnoreCase)
            && !uri.Host.Equals("play", StringComparison.OrdinalIgnoreCase)) return null;

        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys and values are unescaped separately. For a duplicate key TryAdd keeps the first,
        // and a key with no '=' maps to an empty string.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            query.TryAdd(Uri.UnescapeDataString(kv[0]),
                kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "");
        }

        var path = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
        if (path.Length == 0) path = query.GetValueOrDefault("instance") ?? "";
        return new LaunchLink(
            LauncherAction.Launch,
            Nonempty(path),
            Nonempty(query.GetValueOrDefault("world")),
            Nonempty(query.GetValueOrDefault("server")));
    }

    /// <summary>Builds a deep link to launch <paramref name="instance"/>.</summary>
    public static string Create(string instance, string? world = null, string? server = null)
    {
        var query = new List<string>();
        if (!string.IsNullOrEmpty(world)) query.Add("world=" + Uri.EscapeDataString(world));
        if (!string.IsNullOrEmpty(server)) query.Add("server=" + Uri.EscapeDataString(server));
        return "kiln://launch/" + Uri.EscapeDataString(instance)
            + (query.Count == 0 ? "" : "?" + string.Join('&', query));
    }

    /// <summary>
    /// Returns the instance to act on: the one named in the link, else
    /// <paramref name="selected"/>; throws when neither exists.
    /// </summary>
    public McInstance Resolve(IReadOnlyList<McInstance> instances, string? selected)
    {
        var name = Instance ?? selected;
        // Names compare case-insensitively. A name in the link overrides the selection, so an
        // unknown name in the link throws even when the selected instance exists.
        return instances.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
               ?? throw new LauncherException(Localization.T(
                   name is null ? "请先选择一个版本。" : $"找不到版本 {name}",
                   name is null ? "Select an instance first." : $"Instance {name} wasn't found"));
    }

    /// <summary>Launch options carried by this link.</summary>
    public LaunchOptions Options() => new() { World = World, ServerIp = Server };
}
