using System.Security.Cryptography;

namespace Mirage.Core.Patching;

public static class Hashing
{
    /// <summary>Lowercase hex SHA-256 of <paramref name="data"/>.</summary>
    public static string Sha256Hex(ReadOnlySpan<byte> data)
    {
        // Output is lowercase; callers compare manifest hashes case-insensitively anyway.
        return Convert.ToHexStringLower(SHA256.HashData(data));
    }

    /// <summary>Stream the file asynchronously with a 64 KB buffer; returns lowercase hex SHA-256.</summary>
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        // useAsync with a 64 KB buffer lets large files be hashed without blocking a thread.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>Same, synchronous.</summary>
    public static string Sha256File(string path)
    {
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }
}
