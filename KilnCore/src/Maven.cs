/*
 * Turns maven coordinates of the form group:artifact:version[:classifier][@ext] into repository
 * paths and version-free keys.
 */
namespace Kiln.Core;

public static class Maven
{
    /// <summary>maven 名路径（区分版本，返回相对路径）</summary>
    public static string Path(string name, string classifier = null)
    {
        string ext = "jar";
        int at = name.LastIndexOf('@');
        if (at >= 0) { ext = name[(at + 1)..]; name = name[..at]; }
        var seg = name.Split(':');
        if (seg.Length < 3) return null;
        string groupPath = seg[0].Replace('.', '/'), artifact = seg[1], version = seg[2];
        string cls = seg.Length >= 4 ? seg[3] : null;
        if (classifier != null) cls = classifier;
        // For example, a.b:c:1.0:natives@zip gives a/b/c/1.0/c-1.0-natives.zip; a classifier
        // argument replaces the coordinate's own.
        string file = artifact + "-" + version + (cls != null ? "-" + cls : "") + "." + ext;
        return $"{groupPath}/{artifact}/{version}/{file}";
    }

    /// <summary>不区分版本（category:artifact[:classifier]）</summary>
    public static string Key(string name)
    {
        var seg = name.Split('@')[0].Split(':');
        if (seg.Length < 3) return name;
        // Drops the @ext suffix and the version segment only, so a.b:c:1.0:natives becomes
        // a.b:c:natives; names with fewer than three segments come back unchanged.
        return string.Join(":", seg.Take(2).Concat(seg.Skip(3)));
    }
}
