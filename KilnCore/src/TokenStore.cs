/*
 * Keeps one string per account name in a JSON object file and is used for Microsoft refresh
 * tokens. Each call rereads the whole file, and Set and Delete rewrite it, all under one lock so
 * calls in this process don't interleave their read-modify-write.
 */
using System.Text.Json;

namespace Kiln.Core;

/// Microsoft 刷新令牌（长期凭证，每次登录都有新值）→ Paths.Support 下的 Tokens.json。
public static class TokenStore
{
    private static string File => System.IO.Path.Combine(Paths.Support, "Tokens.json");

    /// <summary>
    /// A missing, unreadable or invalid file yields an empty dictionary, so a damaged file is
    /// overwritten on the next Set.
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        try
        {
            if (System.IO.File.Exists(File))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File)) ?? new();
        }
        catch { /* 文件损坏就当作空 */ }
        return new();
    }

    private static void Write(Dictionary<string, string> d)
    {
        // Failures are logged rather than thrown, so Set returns normally even when nothing was
        // saved.
        try { System.IO.File.WriteAllText(File, JsonSerializer.Serialize(d)); }
        catch (Exception e) { Log.log($"[TokenStore] 保存失败：{e.Friendly()}"); }
    }

    public static void Set(string value, string account)
    {
        lock (Gate)
        {
            var d = Load();
            d[account] = value;
            Write(d);
        }
    }

    public static string? Get(string account)
    {
        lock (Gate) return Load().GetValueOrDefault(account);
    }

    public static void Delete(string account)
    {
        lock (Gate)
        {
            var d = Load();
            d.Remove(account);
            Write(d);
        }
    }

    private static readonly object Gate = new();
}
