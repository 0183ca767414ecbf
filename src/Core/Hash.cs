/*
 * Produces lowercase hexadecimal SHA-256 or SHA-512 digests of bytes or of a file read through the
 * host, and returns null when the host reports no such file.
 */
using System.Security.Cryptography;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Core;

static class Hash
{
    public static string Sha256(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string Sha256File(IHost host, string path)
    {
        if (!host.FileExists(path)) return null;
        using var s = host.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    public static string Sha512File(IHost host, string path)
    {
        if (!host.FileExists(path)) return null;
        using var s = host.OpenRead(path);
        return Convert.ToHexString(SHA512.HashData(s)).ToLowerInvariant();
    }

    /// <summary>
    /// Keeps at most the first eight characters, so a 64-character digest shrinks to eight; null
    /// gives (none).
    /// </summary>
    public static string Short(string h) => h is null ? "(none)" : h[..Math.Min(8, h.Length)];
}
