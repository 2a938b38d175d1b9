using System.Security.Cryptography;

namespace Mirage.Core.Patching;

// pass a CancellationToken for files that can be huge, since the cancel
// button should actually stop hashing instead of waiting for it to finish
public static class Hashing
{
    // hashes bytes that are already in memory
    public static string Sha256Hex(ReadOnlySpan<byte> data)
        => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// the output is lowercase hex, 64 characters, the same form as Sha256Hex; FileShare.Read lets
    /// other readers in but no writer.
    /// </summary>
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, useAsync: true);
        var hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// synchronous flavour of <see cref="Sha256FileAsync"/>
    /// </summary>
    public static string Sha256File(string path)
    {
        // this cannot be cancelled and reads the whole file before it returns.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = SHA256.HashData(fs);
        return Convert.ToHexStringLower(hash);
    }
}
