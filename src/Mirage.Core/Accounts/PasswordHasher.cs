using System.Security.Cryptography;
using System.Text;

namespace Mirage.Core.Accounts;

/// <summary>
/// Parse maps a missing or empty PasswordHash to Md5Lower, so that is the effective default.
/// </summary>
public enum PasswordHashMode
{
    Md5Lower,    // "md5"          -> hex lowercase MD5(password)
    Md5Upper,    // "md5-upper"    -> hex uppercase MD5(password)
    Sha256Lower, // "sha256"       -> hex lowercase SHA256(password)
    Sha256Upper, // "sha256-upper" -> hex uppercase SHA256(password)
    Plain,       // "plaintext"    -> the password itself, unhashed
}

/// <summary>
/// Computes the password encodings the game client's login expects. The encodings
/// here must stay byte-identical to the client's, case included: the digest is
/// compared case-sensitively, so `Md5Upper` returns uppercase and `Md5Lower`
/// lowercase hex - do not unify the case to one form or accounts locked to either
/// encoding lose their game entry.
/// </summary>
public static class PasswordHasher
{
    /// <summary>
    /// A null password throws, because Encoding.GetBytes rejects null.
    /// </summary>
    public static string Hash(string password, PasswordHashMode mode)
    {
        // The digest covers the UTF-8 bytes, so `é` contributes two bytes (C3 A9).
        byte[] bytes = Encoding.UTF8.GetBytes(password);
        // Convert.ToHexString yields uppercase and ToHexStringLower lowercase. MD5 gives 32 hex
        // characters and SHA256 gives 64. Plain returns the input untouched, whitespace included.
        return mode switch
        {
            PasswordHashMode.Md5Lower => Convert.ToHexStringLower(MD5.HashData(bytes)),
            PasswordHashMode.Md5Upper => Convert.ToHexString(MD5.HashData(bytes)),
            PasswordHashMode.Sha256Lower => Convert.ToHexStringLower(SHA256.HashData(bytes)),
            PasswordHashMode.Sha256Upper => Convert.ToHexString(SHA256.HashData(bytes)),
            PasswordHashMode.Plain => password,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
    }

    /// <summary>Parses the accounts.json "PasswordHash" string; unknown -> throws (fail loudly, no silent default).</summary>
    public static PasswordHashMode Parse(string? value) => (value?.Trim().ToLowerInvariant()) switch
    {
        "md5" or "md5-lower" or "md5lower" or "" or null => PasswordHashMode.Md5Lower,
        "md5-upper" or "md5upper" => PasswordHashMode.Md5Upper,
        "sha256" or "sha256-lower" or "sha256lower" => PasswordHashMode.Sha256Lower,
        "sha256-upper" or "sha256upper" => PasswordHashMode.Sha256Upper,
        "plaintext" or "plain" or "none" => PasswordHashMode.Plain,
        var other => throw new ArgumentException($"Unknown PasswordHash mode '{other}'."),
    };
}
