using System.Text;

namespace Mirage.Core.Shn;

/// <summary>
/// The text encodings of table cells. One encoding is chosen for a whole file, from every string
/// cell together, so that one odd cell can't switch the rest.
/// </summary>
public static class ShnEncoding
{
    /// <summary>Candidates, in order of preference when the cells fit several equally.</summary>
    public static readonly IReadOnlyList<string> SupportedEncodings = ["cp1252", "utf-8", "cp1251"];

    static ShnEncoding() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>An encoding whose encoder and decoder throw instead of substituting.</summary>
    public static Encoding Get(string name)
    {
        if (name == "utf-8") return new UTF8Encoding(false, throwOnInvalidBytes: true);
        if (name.StartsWith("cp", StringComparison.Ordinal) && int.TryParse(name.AsSpan(2), out int codePage)
            && SupportedEncodings.Contains(name))
            return Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        throw new ShnError($"encoding {Quote(name)} is not supported");
    }

    /// <summary>
    /// The encoding that fits every string cell best. UTF-8 wins when every cell is valid UTF-8 and
    /// some are not plain ASCII; otherwise each single-byte code page that decodes every cell is
    /// scored by its words: a word of one script counts its letters, a word that mixes Latin and
    /// Cyrillic letters counts nothing.
    /// </summary>
    public static string Resolve(List<byte[]> spans, string path)
    {
        string? best = null;
        double bestScore = -1;
        bool anyHigh = spans.Any(s => s.Any(b => b >= 0x80));
        foreach (var name in SupportedEncodings)
        {
            var texts = new List<string>(spans.Count);
            try { foreach (var s in spans) texts.Add(DecodeText(s, name)); }
            catch (ShnError) { continue; }
            if (name == "utf-8")
            {
                if (anyHigh) return name;
                continue;
            }
            double score = texts.Sum(Score);
            if (score > bestScore) { best = name; bestScore = score; }
        }
        return best ?? throw new ShnError($"{path}: the string cells decode in none of {string.Join(", ", SupportedEncodings)}");
    }

    private static double Score(string text)
    {
        double score = 0;
        int start = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && char.IsLetter(text[i])) continue;
            var word = text.AsSpan(start, i - start);
            bool cyrillic = false, latin = false;
            foreach (var c in word)
            {
                if (c is >= '\u0400' and <= '\u04FF') cyrillic = true;
                else latin = true;
            }
            if (!(cyrillic && latin))
                foreach (var c in word) score += c < 0x80 || cyrillic ? 1 : 0.5;
            start = i + 1;
        }
        return score;
    }

    /// <summary>The text up to the first NUL; a byte the encoding can't decode is a <see cref="ShnError"/>.</summary>
    public static string DecodeText(ReadOnlySpan<byte> bytes, string encoding)
    {
        try { return Get(encoding).GetString(UpToNul(bytes)); }
        catch (DecoderFallbackException ex)
        {
            throw new ShnError($"bytes {Convert.ToHexStringLower(UpToNul(bytes))} are not valid {encoding}: {ex.Message}");
        }
    }

    /// <summary>The text up to the first NUL, with undecodable bytes replaced; never throws.</summary>
    public static string DecodeTextLenient(ReadOnlySpan<byte> bytes, string encoding)
    {
        try
        {
            var e = encoding == "utf-8" ? Encoding.UTF8 : Encoding.GetEncoding(Get(encoding).CodePage);
            return e.GetString(UpToNul(bytes));
        }
        catch (Exception ex) when (ex is ShnError or ArgumentException or NotSupportedException)
        {
            return Encoding.Latin1.GetString(UpToNul(bytes));
        }
    }

    /// <summary>Exactly <paramref name="length"/> bytes: the encoded text, NUL-padded or cut.</summary>
    public static byte[] EncodeFixedText(string s, int length, string encoding)
    {
        var bytes = EncodeTextExact(s, encoding);
        var fixedBytes = new byte[length];
        bytes.AsSpan(0, Math.Min(length, bytes.Length)).CopyTo(fixedBytes);
        return fixedBytes;
    }

    public static byte[] EncodeTextExact(string s, string encoding)
    {
        try { return Get(encoding).GetBytes(s); }
        catch (EncoderFallbackException ex)
        {
            throw new ShnError($"{Quote(s)} cannot be encoded as {encoding}: {ex.Message}");
        }
    }

    /// <summary>A name quoted for a message.</summary>
    public static string Quote(string s) => "'" + s.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

    private static ReadOnlySpan<byte> UpToNul(ReadOnlySpan<byte> bytes)
    {
        int nul = bytes.IndexOf((byte)0);
        return nul < 0 ? bytes : bytes[..nul];
    }
}
