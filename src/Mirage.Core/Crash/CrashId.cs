using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Mirage.Core.Crash;

/// <summary>
/// The support-facing crash reference code — 5 random bytes as 8 Crockford
/// base32 characters behind "CR-": readable on a phone call, and
/// unguessable enough to look up a report.
/// </summary>
public static class CrashId
{
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string New()
    {
        Span<byte> b = stackalloc byte[5];
        RandomNumberGenerator.Fill(b);
        ulong n = 0;
        // Five bytes give a 40-bit value, which is exactly eight 5-bit groups, most significant
        // first.
        foreach (byte x in b) n = n << 8 | x;
        var sb = new StringBuilder("CR-");
        for (int i = 7; i >= 0; i--) sb.Append(Alphabet[(int)(n >> (5 * i) & 31)]);
        return sb.ToString();
    }

    public static bool IsValid(string? id) =>
        id is not null && id.Length == 11 && id.StartsWith("CR-", StringComparison.Ordinal)
        && id.Skip(3).All(c => Alphabet.Contains(c));
}
