using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mirage.Core.Shn;

/// <summary>
/// Reads a <c>.shn</c> binary table and produces a JSON disassembly of it.
/// <para>
/// <list type="number">
/// <item><b>Outer framing</b> -- the first 32 bytes are kept verbatim as the
/// crypt header; offset 32 holds a little-endian u32 "total size"; bytes from
/// offset 36 up to that total size are the encrypted payload, decrypted by
/// <see cref="ShnCipher"/>.</item>
/// <item><b>S1 header</b> (offset 0..16 of the decrypted payload) -- four
/// little-endian u32s: a table id, row count, <c>DefaultRecordLength</c> (the
/// expected fixed-width size of one row, used below as a sanity check), then
/// column count. Each column descriptor that follows is 56 bytes: a 48-byte
/// NUL-padded name, a 4-byte type tag and a 4-byte width.</item>
/// <item><b>String encoding</b> -- every string-typed field is collected first
/// so a single encoding can be chosen for the whole file (or forced by the
/// caller) before any text is decoded.</item>
/// </list>
/// </para>
/// <para>
/// Fixed-width integer fields, 4-byte float fields and string fields (fixed-length
/// types 9 and 24, trailing variable-length type 26) are decoded; every other
/// type is surfaced as a lowercase hex string.
/// </para>
/// </summary>
public static class ShnReader
{
    private const int CryptHeaderLen = 32;
    private const int SizeFieldAt = 32;       // u32 LE right after the crypt header
    private const int PayloadAt = 36;         // total_size accounting starts here
    private const int ColumnNameLen = 48;     // NUL-padded name; type and width follow
    private const int TrailingStringType = 26;
    private const int FloatType = 5;

    /// <summary>
    /// Reads and fully parses a .shn file.
    /// </summary>
    /// <param name="path">Path to the <c>.shn</c> file.</param>
    /// <param name="forceEncoding">When set to a supported value, forces every
    /// string-class cell's decoding to that encoding instead of auto-detecting.</param>
    /// <exception cref="ShnError">Raised on any malformed/unsupported input
    /// rather than silently guessing.</exception>
    public static ShnTable Read(string path, string? forceEncoding = null)
    {
        var raw = File.ReadAllBytes(path);
        // At least the 32-byte crypt header and the 4-byte size field must be present.
        if (raw.Length < PayloadAt)
            throw new ShnError($"{path}: too small ({raw.Length} bytes) to be a .shn file");

        var cryptHeader = raw[..CryptHeaderLen];
        int declaredTotal = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(SizeFieldAt));
        // The declared total counts from the start of the file. Example: a total of 1036 means
        // 1000 payload bytes. Bytes after the total are ignored.
        int payloadLen = declaredTotal - PayloadAt;
        if (payloadLen < 0 || PayloadAt + payloadLen > raw.Length)
            throw new ShnError($"{path}: declared total size {declaredTotal} implies a payload of {payloadLen} bytes, which does not fit in a {raw.Length}-byte file");

        var payload = ShnCipher.Transform(raw.AsSpan(PayloadAt, payloadLen));
        // The S1 header is four u32s, which is 16 bytes.
        if (payload.Length < 16)
            throw new ShnError($"{path}: decrypted payload is only {payload.Length} bytes, too small for a header");

        // This first u32 is the table id. It is kept as Header so it can be written back.
        uint header = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(0));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(4));
        uint defaultRecordLength = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(8));
        uint columnCount = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(12));

        // After the column loop this points at the first row's length prefix.
        int rowsStart = 16;
        var columns = new List<ShnColumn>();
        for (int col = 0; col < columnCount; col++)
        {
            // Column names are always decoded as cp1252, because the file's text encoding is not
            // chosen until all string cells have been collected.
            string rawName = ShnEncoding.DecodeTextLenient(payload.AsSpan(rowsStart, ColumnNameLen), encoding: "cp1252").Trim();
            rowsStart += ColumnNameLen;
            int ctype = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(rowsStart));
            int clen = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(rowsStart + 4));
            rowsStart += 8;
            // The flag records that the stored name was empty, because the placeholder replaces it
            // in Name.
            bool nameWasEmpty = rawName.Length == 0;
            columns.Add(new ShnColumn
            {
                Name = nameWasEmpty ? $"UnkCol{col}" : rawName,
                Type = ctype,
                Length = clen,
                NameWasEmpty = nameWasEmpty
            });
        }
        // A type-26 column's width is derived from the row length, so it is only
        // unambiguous when it is the last column.
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].Type == TrailingStringType && i != columns.Count - 1)
            {
                throw new ShnError(
                    $"{path}: column {ShnEncoding.Quote(columns[i].Name)} is type 26 (trailing string) but is not the last column -- this file's layout is not one this reader understands");
            }
        }

        // The extra 2 bytes are the u16 length prefix every row starts with. Example: column
        // widths 4, 2 and 32 give a 40-byte record.
        int defaultWidthSum = columns.Sum(c => c.Length) + 2;
        if (defaultWidthSum != defaultRecordLength)
        {
            throw new ShnError(
                $"{path}: columns sum to a {defaultWidthSum}-byte record but the file's own header says {defaultRecordLength} -- this file may not actually be a .shn, or the column parse above went off the rails");
        }

        bool hasTrailing = columns.Count > 0 && columns[^1].Type == TrailingStringType;
        // This pre-pass also checks every row's length prefix and bounds. The main loop below
        // reads the same rows without repeating those checks.
        var stringSpans = CollectStringSpans(payload, columns, (int)count, rowsStart, (int)defaultRecordLength, hasTrailing, path);

        string encoding;
        if (forceEncoding is not null)
        {
            // A forced encoding must come from the supported list. An unknown name fails here
            // rather than during decoding.
            if (!ShnEncoding.SupportedEncodings.Contains(forceEncoding))
                throw new ShnError(
                    $"{path}: --encoding {ShnEncoding.Quote(forceEncoding)} is not one this tool supports ({string.Join(", ", ShnEncoding.SupportedEncodings)})");
            encoding = forceEncoding;
        }
        else
        {
            // Auto-detection sees every string cell in row order, so one encoding applies to the
            // whole file.
            encoding = ShnEncoding.Resolve(stringSpans, path);
        }

        var rows = new List<JsonObject>();
        var jsonKeys = ShnTable.JsonKeysFor(columns);
        for (int rowIndex = 0; rowIndex < count; rowIndex++)
        {
            ushort rowLength = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(rowsStart));
            int pos = rowsStart + 2;
            var row = new JsonObject();
            for (int colIndex = 0; colIndex < columns.Count; colIndex++)
            {
                var col = columns[colIndex];
                try
                {
                    var (value, consumed) = ReadColumnValue(payload, pos, col, rowLength, (int)defaultRecordLength, encoding);
                    row[jsonKeys[colIndex]] = value;
                    pos += consumed;
                }
                catch (ShnError e)
                {
                    // The message is rethrown with the path and row index, because the inner
                    // errors only name the column.
                    throw new ShnError($"{path}: row {rowIndex}: {e.Message}");
                }
            }
            rows.Add(row);
            // Moving to the next row by the declared length, not by the bytes consumed, keeps the
            // position tied to the prefix the pre-pass validated.
            rowsStart += rowLength;
        }

        return new ShnTable
        {
            CryptHeader = cryptHeader,
            Header = header,
            Columns = columns,
            Rows = rows,
            Encoding = encoding
        };
    }

    /// <summary>
    /// Pre-pass that skips by the (authoritative, per-row, 2-byte) row length to
    /// find every string-typed field, in the same order the main parse loop
    /// will visit them, so an encoding can be chosen for the whole file before
    /// any actual text decoding starts (rather than switching mid-parse).
    /// </summary>
    private static List<byte[]> CollectStringSpans(
        byte[] body, List<ShnColumn> columns, int recordCount, int pos, int defaultRecordLength, bool hasTrailing, string path)
    {
        var spans = new List<byte[]>();
        int cursor = pos;
        for (int rec = 0; rec < recordCount; rec++)
        {
            if (cursor + 2 > body.Length)
                throw new ShnError($"{path}: row {rec}: ran past the end of the file while reading its length prefix");
            ushort rowLength = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(cursor));
            // Only a table whose last column is a trailing string may have rows that differ from
            // the default record length.
            if (!hasTrailing && rowLength != defaultRecordLength)
            {
                throw new ShnError(
                    $"{path}: row {rec} declares length {rowLength} but the record format (no trailing-string column) requires exactly {defaultRecordLength} -- likely file corruption or a parse gone wrong earlier");
            }
            // Every later slice in this row relies on this check to stay inside the payload.
            if (cursor + rowLength > body.Length)
                throw new ShnError($"{path}: row {rec}: declared length {rowLength} runs past the end of the file");
            int fieldPos = cursor + 2;
            foreach (var col in columns)
            {
                int width;
                if (FixedWidthByType.ContainsKey(col.Type))
                {
                    width = col.Length;
                }
                else if (col.Type == FloatType)
                {
                    width = 4;
                }
                else if (FixedStringTypes.Contains(col.Type))
                {
                    // A copy of each field's bytes is collected in the same order the main loop
                    // decodes them.
                    spans.Add(body[fieldPos..(fieldPos + col.Length)]);
                    width = col.Length;
                }
                else if (col.Type == TrailingStringType)
                {
                    // A trailing string takes whatever the row holds beyond the default record.
                    // Example: default 40, declared width 8 and row length 50 give a width of 18.
                    width = rowLength - defaultRecordLength + col.Length;
                    if (width < 0)
                        throw new ShnError($"{path}: row {rec}: column {ShnEncoding.Quote(col.Name)}: computed trailing-string width {width} < 0");
                    spans.Add(body[fieldPos..(fieldPos + width)]);
                }
                else
                {
                    width = col.Length;
                }
                fieldPos += width;
            }
            cursor += rowLength;
        }
        return spans;
    }

    private static readonly int[] HexBytesTypes = [28, 29, 30];
    private static readonly int[] FixedStringTypes = [9, 24];
    private static readonly Dictionary<int, int> FixedWidthByType = new()
    {
        // type code -> fixed width in bytes. A column whose declared Length does
        // not match is rejected below rather than guessing which number is right.
        [1] = 1, [12] = 1, [16] = 1, [20] = 1,
        [2] = 2, [13] = 2, [21] = 2,
        [3] = 4, [11] = 4, [18] = 4, [27] = 4, [22] = 4,
    };

    private static (JsonNode value, int consumed) ReadColumnValue(
        byte[] body, int pos, ShnColumn col, int rowLength, int defaultRecordLength, string encoding)
    {
        if (FixedWidthByType.TryGetValue(col.Type, out int width))
        {
            if (width != col.Length)
            {
                throw new ShnError(
                    $"column {ShnEncoding.Quote(col.Name)} (type {col.Type}) declares Length={col.Length} but the type's natural size is {width} -- refusing to guess which is right");
            }
            // Types 20, 13, 21 and 22 are read as signed and the rest as unsigned. Widening to
            // long holds every one of them without loss.
            long val = col.Type switch
            {
                1 => body[pos],
                12 => body[pos],
                16 => body[pos],
                20 => unchecked((sbyte)body[pos]),
                2 => BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(pos)),
                13 => BinaryPrimitives.ReadInt16LittleEndian(body.AsSpan(pos)),
                21 => BinaryPrimitives.ReadInt16LittleEndian(body.AsSpan(pos)),
                3 => BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(pos)),
                11 => BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(pos)),
                18 => BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(pos)),
                27 => BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(pos)),
                22 => BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos)),
                _ => throw new ShnError($"internal: unhandled fixed-width type {col.Type}")
            };
            // The consumed width is col.Length, which the check above has made equal to the type's
            // natural size.
            return (JsonValue.Create(val)!, col.Length);
        }

        if (col.Type == FloatType)
        {
            var raw = body.AsSpan(pos, 4);
            float f = BinaryPrimitives.ReadSingleLittleEndian(raw);
            if (float.IsNaN(f) || float.IsInfinity(f))
            {
                // JSON cannot carry NaN or Infinity, so the four raw bytes are kept as hex
                // instead. This also preserves the exact NaN bit pattern.
                return (new JsonObject { ["_f32_hex"] = Convert.ToHexStringLower(raw) }, 4);
            }
            return (JsonValue.Create(f)!, 4);
        }

        if (FixedStringTypes.Contains(col.Type))
        {
            return (JsonValue.Create(ShnEncoding.DecodeText(body.AsSpan(pos, col.Length), encoding))!, col.Length);
        }

        if (col.Type == TrailingStringType)
        {
            // This uses the same derivation as the pre-pass, so both passes agree on where each
            // field ends.
            int width = rowLength - defaultRecordLength + col.Length;
            if (width < 0)
                throw new ShnError($"column {ShnEncoding.Quote(col.Name)}: computed trailing-string width {width} < 0");
            return (JsonValue.Create(ShnEncoding.DecodeText(body.AsSpan(pos, width), encoding))!, width);
        }

        // Any type not handled above, including 28, 29 and 30, is exported as lowercase hex over
        // its declared width.
        return (JsonValue.Create(Convert.ToHexStringLower(body.AsSpan(pos, col.Length))), col.Length);
    }

    /// <summary>
    /// Decrypt-only helper: validates the outer framing and returns the
    /// decrypted payload, without parsing it.
    /// </summary>
    public static byte[] DecryptPayload(byte[] raw, string path)
    {
        if (raw.Length < PayloadAt)
            throw new ShnError($"{path}: too small ({raw.Length} bytes) to be a .shn file");
        int declaredTotal = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(SizeFieldAt));
        int payloadLen = declaredTotal - PayloadAt;
        if (payloadLen < 0 || PayloadAt + payloadLen > raw.Length)
            throw new ShnError($"{path}: declared total size {declaredTotal} implies a payload of {payloadLen} bytes, which does not fit in a {raw.Length}-byte file");
        return ShnCipher.Transform(raw.AsSpan(PayloadAt, payloadLen));
    }

    /// <summary>
    /// Locates a byte offset in a decrypted payload in terms of the row/column
    /// it falls in. It is a debugging aid for describing where two payloads
    /// first differ, not part of any verdict logic itself.
    /// </summary>
    public static string LocateDiffInRows(byte[] decryptedPayload, List<ShnColumn> columns, int recordCount, int defaultRecordLength, int firstDiffPos)
    {
        // Each column descriptor takes 56 bytes: a 48-byte name, a 4-byte type and a 4-byte width.
        // This follows the 16-byte header.
        int rowsStart = 16 + 56 * columns.Count;
        // An offset inside the header or schema cannot be mapped to any row.
        if (firstDiffPos < rowsStart)
            return "the file header/column-schema region (before any row data) differs -- not a single-row edit";

        bool hasTrailing = columns.Count > 0 && columns[^1].Type == TrailingStringType;
        int cursor = rowsStart;
        for (int rec = 0; rec < recordCount; rec++)
        {
            // A truncated payload ends the scan. The position then falls into the message after
            // the loop.
            if (cursor + 2 > decryptedPayload.Length) break;
            ushort rowLength = BinaryPrimitives.ReadUInt16LittleEndian(decryptedPayload.AsSpan(cursor));
            // A row's range covers its 2-byte prefix plus its fields, since rowLength includes the
            // prefix.
            if (firstDiffPos < cursor + rowLength)
            {
                int fieldPos = cursor + 2;
                foreach (var col in columns)
                {
                    int w = ColumnWidthForDiff(col, rowLength, defaultRecordLength, hasTrailing);
                    if (firstDiffPos < fieldPos + w)
                        return $"row {rec}, column {ShnEncoding.Quote(col.Name)}, byte {firstDiffPos - fieldPos} within that field.";
                    fieldPos += w;
                }
                return $"row {rec} (falls after all known columns' widths -- could not map to a specific column)";
            }
            cursor += rowLength;
        }
        // Here cursor is the end of the last row scanned, so this is how far the offset lies
        // beyond the row data.
        return $"{firstDiffPos - cursor} bytes past what the rebuild produced, no content difference -- likely a trailing length/padding-only difference";
    }

    private static int ColumnWidthForDiff(ShnColumn col, int rowLength, int defaultRecordLength, bool hasTrailing)
    {
        if (FixedWidthByType.ContainsKey(col.Type)) return col.Length;
        if (col.Type == FloatType) return 4;
        if (FixedStringTypes.Contains(col.Type)) return col.Length;
        // A negative derived width is clamped to 0 so that locating a difference never throws.
        if (col.Type == TrailingStringType) return Math.Max(0, rowLength - defaultRecordLength + col.Length);
        return col.Length;
    }
}

/// <summary>A parsed table: its encrypted container's 32-byte header (kept
/// verbatim), the S1 header word, the column schema, the chosen encoding, and
/// every row as a JSON object whose fields are typed values, a
/// <see cref="System.Text.Json.Nodes.JsonObject"/>+<c>_f32_hex</c> side-channel
/// (NaN/Infinity floats -- JSON itself cannot carry these), or hex strings.</summary>
public sealed class ShnTable
{
    public required byte[] CryptHeader { get; set; }
    public required uint Header { get; set; }
    public required List<ShnColumn> Columns { get; set; }
    public required List<JsonObject> Rows { get; set; }
    public required string Encoding { get; set; }

    /// <summary>
    /// Default record length -- the size a fixed-width row is expected to be,
    /// and what trailing-string (type 26) fields' actual widths are derived
    /// from.
    /// </summary>
    public int DefaultRecordLength => 2 + Columns.Sum(c => c.Length);

    /// <summary>
    /// Assigns each column a unique JSON object key. A column whose name is
    /// unique keeps it; repeated names get a <c>#n</c> suffix from their second
    /// occurrence on, so the parsed <see cref="JsonObject"/> does not silently
    /// keep only the last of any repeated name.
    /// </summary>
    public static List<string> JsonKeysFor(List<ShnColumn> columns)
    {
        var seen = new Dictionary<string, int>();
        var keys = new List<string>(columns.Count);
        foreach (var c in columns)
        {
            // Example: names A, B, A become keys A, B, A#2.
            seen[c.Name] = seen.GetValueOrDefault(c.Name) + 1;
            keys.Add(seen[c.Name] == 1 ? c.Name : $"{c.Name}#{seen[c.Name]}");
        }
        return keys;
    }
}
