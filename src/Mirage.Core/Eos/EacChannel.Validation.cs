using System;
using System.Buffers.Binary;
using System.Text;
using Mirage.Core.Net;

namespace Mirage.Core.Eos;

/// Messages between the game client and the monitor, carried in EacFrame
/// frames.
///
/// Everything parsed here is untrusted. Lengths are bounded and rejected
/// rather than truncated, and the product user id is validated as 32
/// lowercase hex digits.
public static partial class EacChannel
{
    /// The EOS user id a backend may be asked about: a lowercase
    /// 32-hex-digit account id. Empty is accepted.
    public static bool IsValidProductUserId(string? id)
    {
        if (string.IsNullOrEmpty(id)) return true;
        if (id.Length != 32) return false;
        foreach (var c in id)
        {
            // Because 'and' binds tighter than 'or', this rejects anything below '0', between '9'
            // and 'a', or above 'f'. Uppercase hex fails.
            if (c is < '0' or > '9' and < 'a' or > 'f') return false;
        }
        return true;
    }

    public static string CleanText(string? text, int max = MaxTextLength)
    {
        var t = Clip(text, max);
        var sb = new StringBuilder(t.Length);
        // Spaces count as whitespace too, so "a b" becomes "a_b". The clip runs first, so the
        // result has at most max chars.
        foreach (var c in t) sb.Append(char.IsControl(c) || char.IsWhiteSpace(c) ? '_' : c);
        return sb.ToString();
    }

    private static string Clip(string? text, int max) =>
        string.IsNullOrEmpty(text) ? "" : text.Length <= max ? text : text[..max];
}
