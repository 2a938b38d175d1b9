/*
 * Hashes a file by streaming it through SHA-256, opening it read-only while allowing other
 * readers, and returns the digest as lowercase hex.
 */
using System.Security.Cryptography;

namespace Mirage.Core.Patching;

public static partial class Hashing
{
    /// <summary>Same, synchronous.</summary>
    public static string Sha256File(string path)
    {
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }
}
