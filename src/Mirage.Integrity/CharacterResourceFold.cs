/*
 * Folds the lowercased path and decoded SHA-256 digest of each manifest file listed in
 * CharacterResourcePaths into one SHA-256 hash, returned as lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;

using Mirage.Core.Patching;

namespace Mirage.Integrity;

/// <summary>
/// Builds a deterministic hash of character-resource entries only.
/// </summary>
public static class CharacterResourceFold
{
    public static string FromManifest(PatchManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        using var accumulator = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var anyFound = false;

        // Path-sort keeps the fold independent of manifest order.
        foreach (var file in manifest.Files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
        {
            if (CharacterResourcePaths.Paths.Contains(file.Path))
            {
                accumulator.AppendData(Encoding.UTF8.GetBytes(file.Path.ToLowerInvariant()));
                // Appending decoded bytes, not hex text, means the digest's hex letter case can't
                // change the result; malformed hex throws FormatException.
                accumulator.AppendData(Convert.FromHexString(file.Sha256));
                anyFound = true;
            }
        }

        // With no matching entries, the result is an empty string rather than the hash of no
        // input.
        return anyFound ? Convert.ToHexString(accumulator.GetHashAndReset()).ToLowerInvariant() : string.Empty;
    }
}
