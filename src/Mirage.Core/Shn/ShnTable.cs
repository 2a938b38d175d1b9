using System.Text.Json.Nodes;

namespace Mirage.Core.Shn;

/// <summary>
/// In-memory model of one .shn file: its column schema plus every row rendered as a JSON object keyed by column name
/// in schema order.
/// </summary>
public sealed class ShnTable
{
    /// <summary>
    /// The raw first 32 bytes of the on-disk file, kept as-is -- see <see cref="ShnReader.Read"/>.
    /// </summary>
    public required byte[] CryptHeader { get; set; }

    /// <summary>the `header` uint at the front of the encrypted payload</summary>
    public required uint Header { get; set; }

    /// <summary>
    /// Column order defines both the record byte layout and the key order of every row.
    /// </summary>
    public required List<ShnColumn> Columns { get; set; }

    /// <summary>
    /// Each row maps a column's JSON key (see <see cref="JsonKeysFor"/>) to its nullable JSON value. Row data can't be typed
    /// as a plain CLR string/long/etc. dictionary directly because trailing-string cells are genuinely variable-width, length
    /// differing per-row within one table.
    /// </summary>
    public required List<JsonObject> Rows { get; set; }

    /// <summary>
    /// The encoding (see <see cref="ShnEncoding"/>) every string column in this table was/will be decoded/encoded with.
    /// For <see cref="ShnReader"/> output this is the *resolved* encoding (or the explicit override, if one was given);
    /// for anything constructing a <see cref="ShnTable"/> from user-authored JSON it's whatever the caller chooses.
    /// </summary>
    public required string Encoding { get; set; }

    /// <summary>
    /// 2 bytes for the per-record length prefix + the sum of column lengths -- i.e. the exact byte length of every row for
    /// any file without a type-26 trailing string. Computed rather than stored.
    /// </summary>
    public int DefaultRecordLength => 2 + Columns.Sum(c => c.Length);

    /// <summary>
    /// Disambiguates repeated column names for JSON object keys: the first occurrence of a name keeps the bare name,
    /// every later occurrence appends "#N" (N = occurrence count). Keys in <see cref="Rows"/> use this same
    /// disambiguated form, so a table with two columns of the same name round-trips as two distinct keys rather than colliding.
    /// </summary>
    public static List<string> JsonKeysFor(List<ShnColumn> columns)
    {
        var seen = new Dictionary<string, int>();
        var keys = new List<string>(columns.Count);
        foreach (var col in columns)
        {
            // An unseen name reads as 0, so its first occurrence counts as 1. For example, names
            // A, B, A, A give keys A, B, A#2 and A#3.
            seen[col.Name] = seen.GetValueOrDefault(col.Name) + 1;
            int count = seen[col.Name];
            // Because keys depend only on name order, the same schema always yields the same keys,
            // which lets rows be matched back to columns by index.
            keys.Add(count == 1 ? col.Name : $"{col.Name}#{count}");
        }
        return keys;
    }
}
