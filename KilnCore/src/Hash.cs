/*
 * Computes lowercase hex SHA-1 and SHA-256 digests of files, streamed through a 1 MiB buffer, and
 * a raw MD5 of a byte array. The file variants return null on any open or read failure instead of
 * throwing.
 */
using System.IO;
using System.Security.Cryptography;

namespace Kiln.Core;

/// <summary>File Hash.</summary>
public static class Hash
{
    public static string? Sha1File(string path)
    {
        try
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            return Convert.ToHexString(SHA1.HashData(input)).ToLowerInvariant();
        }
        catch { return null; }
    }

    public static byte[] Md5(byte[] data) => MD5.HashData(data);

    public static string? Sha256File(string path)
    {
        try
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            return Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
        }
        catch { return null; }
    }
}
