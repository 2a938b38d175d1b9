using System.Globalization;
using System.Text;

namespace Mirage.Core.Patching;

/// <summary>
/// The list of a pack piece's files: inside the zip (without a zip hash) and, once installed, as
/// the sidecar beside it (with the hash of the zip it came from). One line a field:
/// <c>mirage-piece 1</c>, then <c>zip &lt;sha256&gt;</c> where there is one, then
/// <c>file &lt;sha256&gt; &lt;size&gt; &lt;path&gt;</c> for each file.
/// </summary>
public sealed class PieceIndex(IReadOnlyList<PieceIndex.Entry> files, string? zipSha256)
{
    /// <summary>The sidecar's extension; one dot, so its stem is the pack's stem.</summary>
    public const string Extension = ".index";

    /// <summary>The index's own entry name inside a piece zip.</summary>
    public const string EntryName = "piece.index";

    /// <summary>Largest index read, in bytes or characters.</summary>
    public const int MaximumLength = 1 << 20;

    private const string Magic = "mirage-piece 1";

    public sealed record Entry(string Path, long Size, string Sha256);

    public IReadOnlyList<Entry> Files { get; } = files;
    public string? ZipSha256 { get; } = zipSha256;

    public string ToText()
    {
        var sb = new StringBuilder(Magic).Append('\n');
        if (ZipSha256 != null) sb.Append("zip ").Append(ZipSha256).Append('\n');
        foreach (var f in Files)
            sb.Append("file ").Append(f.Sha256).Append(' ')
              .Append(f.Size.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(f.Path).Append('\n');
        return sb.ToString();
    }

    /// <summary>Reads what <see cref="ToText"/> wrote; anything else is an InvalidDataException.</summary>
    public static PieceIndex Parse(string text)
    {
        if (text.Length > MaximumLength) throw new InvalidDataException("piece index too large");
        var lines = text.Split('\n');
        if (lines[0] != Magic) throw new InvalidDataException("not a piece index");
        string? zip = null;
        var files = new List<Entry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Length == 0 && i == lines.Length - 1) break;
            var parts = line.Split(' ', 4);
            if (parts is ["zip", var z] && zip == null && files.Count == 0 && IsSha256(z))
            {
                zip = z;
                continue;
            }
            if (parts is not ["file", var hash, var size, var path] || !IsSha256(hash)
                || !long.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                || !PieceEntryPath.IsSafe(path) || !seen.Add(path))
                throw new InvalidDataException($"piece index line {i + 1} is not valid");
            files.Add(new Entry(path, n, hash));
        }
        return new PieceIndex(files, zip);
    }

    private static bool IsSha256(string s) => s.Length == 64 && s.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
