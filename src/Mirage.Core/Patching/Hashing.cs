using System.Security.Cryptography;

namespace Mirage.Core.Patching;

// pass a CancellationToken for files that can be huge, since the cancel
// button should actually stop hashing instead of waiting for it to finish
public static partial class Hashing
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

}
