using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace Mirage.Core.Shn;

/// <summary>
/// Reads a YghD/FDS CRT1 .shn file into a <see cref="ShnTable"/>: the decryption (<see cref="ShnCipher"/>), the
/// 16-byte header / 56-byte-per-column schema / 2-byte-length-prefixed-record layout, and a per-type value parser covering
/// types 1/2/3/5/9/11/12/13/16/18/20/21/22/24/27 and the byte-range string type-26.
/// </summary>
public static partial class ShnReader
{
    // YghD/FDS CRT1 .shn layout:
    //   bytes [0..32)  kept as-is as the table's crypt header
    //   bytes [32..36)  int32 LE total file size (header + payload)
    //   bytes [36..)    encrypted payload:
    //       +0   uint32 header
    //       +4   uint32 record count
    //       +8   uint32 unitSize (sum of all column byte widths + 2 for the per-record length prefix)
    //       +12  uint32 numCols
    //       +16  numCols x 56-byte column schema:
    //                +0   48-byte Windows-codepage-padded name
    //                +48  int32 type
    //                +52  int32 byte width
    //       then record count x records:
    //                +0   uint16 record length (= unitSize normally; different only when the last column is type 26)
    //                  then each column's bytes, in schema order, with no padding or alignment between them

    private const int CryptHeaderLen = 32;
    /// <summary>
    /// The size field comes right after the 32-byte crypt header and counts the whole file from
    /// byte 0. For example, a value of 1036 means a 1000-byte encrypted payload at offset 36, and
    /// any bytes past that are ignored.
    /// </summary>
    private const int SizeFieldAt = 32;
    private const int PayloadAt = 36;
    private const int ColumnNameLen = 48;
    private const int TrailingStringType = 26;
    private const int FloatType = 5;

    /// <summary>
    /// Reads and decrypts one .shn file and renders every record as a JSON object. <paramref name="forceEncoding"/>, when
    /// given, replaces the automatic string-encoding detection.
    /// </summary>
    public static ShnTable Read(string path, string? forceEncoding = null)
    {
        var fileBytes = File.ReadAllBytes(path);
        // Anything shorter than 36 bytes cannot hold the size field at bytes 32..36.
        if (fileBytes.Length < PayloadAt)
            throw new ShnError($"{path}: too small ({fileBytes.Length} bytes) to be a .shn file");

        // The range operator copies these 32 bytes into a new array, which is kept undecrypted on
        // the table.
        byte[] cryptHeader = fileBytes[..CryptHeaderLen];
        int totalSize = BinaryPrimitives.ReadInt32LittleEndian(fileBytes.AsSpan(SizeFieldAt));
        int payloadLength = totalSize - PayloadAt;
        // A negative length means the declared size is smaller than the fixed 36-byte prefix. The
        // second test keeps the payload slice inside the file.
        if (payloadLength < 0 || PayloadAt + payloadLength > fileBytes.Length)
            throw new ShnError($"{path}: declared total size {totalSize} implies a payload of {payloadLength} bytes, which does not fit in a {fileBytes.Length}-byte file");

        byte[] body = ShnCipher.Transform(fileBytes.AsSpan(PayloadAt, payloadLength));
        // The four uint32 header fields need 16 bytes.
        if (body.Length < 16)
            throw new ShnError($"{path}: decrypted payload is only {body.Length} bytes, too small for a header");

        uint header = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(0));
        uint recordCount = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(4));
        uint unitSize = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(8));
        uint numCols = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(12));
        int pos = 16;

        var columns = new List<ShnColumn>();
        for (int i = 0; i < numCols; i++)
        {
            // Column names always decode as cp1252, whatever encoding the cell strings resolve to.
            string name = ShnEncoding.DecodeTextLenient(body.AsSpan(pos, ColumnNameLen), "cp1252").Trim();
            pos += ColumnNameLen;
            int colType = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
            int colLength = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos + 4));
            pos += 8;
            // An empty name gets the placeholder UnkCol{i}, where i is its schema index. The flag
            // records that the placeholder was not a real name.
            bool wasEmpty = name.Length == 0;
            columns.Add(new ShnColumn
            {
                Name = wasEmpty ? $"UnkCol{i}" : name,
                Type = colType,
                Length = colLength,
                NameWasEmpty = wasEmpty,
            });
        }

        // Only the last column can be type 26: a type-26 column anywhere else would make the row-length parse below
        // meaningless, so refuse rather than guess whether it should be treated as the record's open end.
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].Type == TrailingStringType && i != columns.Count - 1)
            {
                throw new ShnError($"{path}: column {ShnEncoding.Quote(columns[i].Name)} is type {TrailingStringType} (trailing string) but is not the last column -- this file's layout is not one this reader understands");
            }
        }

        // A type-26 column counts here at its declared Length. For example, widths 4, 2 and 32
        // give 2 + 38 = 40, which must equal unitSize.
        int defaultRecordLength = 2 + columns.Sum(c => c.Length);
        if (defaultRecordLength != unitSize)
        {
            throw new ShnError($"{path}: columns sum to a {defaultRecordLength}-byte record but the file's own header says {unitSize} -- this file may not actually be a .shn, or the column parse above went off the rails");
        }

        bool hasTrailing = columns.Count > 0 && columns[^1].Type == TrailingStringType;

        // Two-phase decode: ShnEncoding.Resolve needs *every* rendered string cell's raw bytes (it scores each candidate
        // encoding against all of them combined -- see ShnEncoding.cs), which means walking every record's string-typed
        // column bytes before any one cell's value can be rendered. We gather those raw spans as we walk the records in
        // phase 1, then render them all in phase 2 using the single resolved encoding. Non-string cells render immediately.
        var stringCellSpans = CollectStringSpans(body, columns, (int)recordCount, pos, defaultRecordLength, hasTrailing, path);
        string resolvedEncoding;
        if (forceEncoding != null)
        {
            if (!ShnEncoding.SupportedEncodings.Contains(forceEncoding))
            {
                throw new ShnError($"{path}: --encoding {ShnEncoding.Quote(forceEncoding)} is not one this tool supports ({string.Join(", ", ShnEncoding.SupportedEncodings)})");
            }
            resolvedEncoding = forceEncoding;
        }
        else
        {
            resolvedEncoding = ShnEncoding.Resolve(stringCellSpans, path);
        }

        // Phase 2: actually parse each record into a JSON object.
        var rows = new List<JsonObject>();
        // The keys line up with columns by index, so repeated names still land on distinct keys.
        var duplicateTracker = ShnTable.JsonKeysFor(columns); // precomputed once, stable across rows
        for (int rec = 0; rec < recordCount; rec++)
        {
            // Phase 1 has already checked that every record's length prefix and declared length
            // fit inside body, so this walk reads without its own bounds checks.
            ushort rowLength = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(pos));
            int rowPos = pos + 2;
            var obj = new JsonObject();
            for (int ci = 0; ci < columns.Count; ci++)
            {
                var col = columns[ci];
                JsonNode? value;
                int consumed;
                try
                {
                    (value, consumed) = ReadColumnValue(body, rowPos, col, rowLength, defaultRecordLength, resolvedEncoding);
                }
                catch (ShnError ex)
                {
                    // Only ShnError gets the path and row prepended; other exceptions pass through
                    // unchanged.
                    throw new ShnError($"{path}: row {rec}: {ex.Message}");
                }
                obj[duplicateTracker[ci]] = value;
                // This advances by the bytes actually consumed, which differ from col.Length only
                // for the trailing-string column.
                rowPos += consumed;
            }
            rows.Add(obj);
            // rowLength includes its own 2-byte prefix, so this lands exactly on the next record's
            // prefix.
            pos += rowLength;
        }

        return new ShnTable
        {
            CryptHeader = cryptHeader,
            Header = header,
            Columns = columns,
            Rows = rows,
            Encoding = resolvedEncoding,
        };
    }

    /// <summary>
    /// Phase 1 of <see cref="Read"/>: walk every record's actual byte layout (so we know exactly where each string-typed
    /// column's raw bytes begin/end in this file, padding and all) and return those raw spans in stream order, without
    /// rendering any of them yet. For each record in turn, each schema column's bytes are laid out contiguously in schema
    /// order before the next record begins.
    /// </summary>
    private static List<byte[]> CollectStringSpans(byte[] body, List<ShnColumn> columns, int recordCount, int pos, int defaultRecordLength, bool hasTrailing, string path)
    {
        var spans = new List<byte[]>();
        int recordStart = pos;
        for (int rec = 0; rec < recordCount; rec++)
        {
            if (recordStart + 2 > body.Length)
                throw new ShnError($"{path}: row {rec}: ran past the end of the file while reading its length prefix");
            ushort rowLength = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(recordStart));
            // Without a trailing-string column, every record must be exactly unitSize long. With
            // one, records may be longer or shorter.
            if (!hasTrailing && rowLength != defaultRecordLength)
            {
                throw new ShnError($"{path}: row {rec} declares length {rowLength} but the record format (no trailing-string column) requires exactly {defaultRecordLength} -- likely file corruption or a parse gone wrong earlier");
            }
            if (recordStart + rowLength > body.Length)
                throw new ShnError($"{path}: row {rec}: declared length {rowLength} runs past the end of the file");

            int rowPos = recordStart + 2;
            foreach (var col in columns)
            {
                int consumed;
                // A width that disagrees with col.Length is not checked here. ReadColumnValue
                // rejects it in phase 2.
                if (FixedWidthByType.TryGetValue(col.Type, out _))
                {
                    consumed = col.Length;
                }
                else if (col.Type == FloatType)
                {
                    // A float always consumes 4 bytes, whatever Length the schema declares.
                    consumed = 4;
                }
                else if (FixedStringTypes.Contains(col.Type))
                {
                    // The span covers the full declared width, padding included, so detection
                    // scores exactly the bytes that will be decoded.
                    spans.Add(body[rowPos..(rowPos + col.Length)]);
                    consumed = col.Length;
                }
                else if (col.Type == TrailingStringType)
                {
                    // The row's length beyond unitSize is added to the declared width. With
                    // unitSize 40 and Length 32, a 50-byte row gives 42 bytes and a 30-byte row
                    // gives 22. Below 8 bytes the width goes negative and is rejected.
                    int width = rowLength - defaultRecordLength + col.Length;
                    if (width < 0)
                        throw new ShnError($"{path}: row {rec}: column {ShnEncoding.Quote(col.Name)}: computed trailing-string width {width} < 0");
                    spans.Add(body[rowPos..(rowPos + width)]);
                    consumed = width;
                }
                else
                {
                    // Unknown types (for example 28/29/30) consume their declared Length.
                    consumed = col.Length;
                }
                rowPos += consumed;
            }
            // The next record starts rowLength bytes on, not at rowPos, so stray bytes at a
            // record's end are skipped.
            recordStart += rowLength;
        }
        return spans;
    }

    /// <summary>
    /// Reads one column's bytes at <paramref name="pos"/> and returns the JSON value plus how many bytes it consumed.
    /// <paramref name="rowLength"/>/<paramref name="defaultRecordLength"/> are only used for the trailing-string type.
    /// </summary>
    private static (JsonNode? value, int consumed) ReadColumnValue(byte[] body, int pos, ShnColumn col, int rowLength, int defaultRecordLength, string encoding)
    {
        if (FixedWidthByType.TryGetValue(col.Type, out int width))
        {
            if (width != col.Length)
            {
                // A mismatch here is real corruption or a schema layout this reader doesn't yet understand for this type --
                // mis-parsing would just shift every offset after this column, so refuse rather than guess which number is right.
                throw new ShnError($"column {ShnEncoding.Quote(col.Name)} (type {col.Type}) declares Length={col.Length} but the type's natural size is {width} -- refusing to guess which is right");
            }
            // Every integer type is widened to long so it becomes a JSON number. Type 20 is
            // sign-extended through sbyte, while 1/12/16 stay unsigned.
            JsonNode value = col.Type switch
            {
                1 or 12 or 16 => (long)body[pos],
                20 => (long)(sbyte)body[pos],
                2 => (long)BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(pos)),
                13 or 21 => (long)BinaryPrimitives.ReadInt16LittleEndian(body.AsSpan(pos)),
                3 or 11 or 18 or 27 => (long)BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(pos)),
                22 => (long)BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos)),
                _ => throw new ShnError($"internal: unhandled fixed-width type {col.Type}"),
            };
            return (value, col.Length);
        }

        if (col.Type == FloatType)
        {
            var span = body.AsSpan(pos, 4);
            float asFloat = BinaryPrimitives.ReadSingleLittleEndian(span);
            if (float.IsNaN(asFloat) || float.IsInfinity(asFloat))
            {
                // NaN and infinities have no JSON number form, so the raw 4 bytes are kept as hex instead.
                return (new JsonObject { ["_f32_hex"] = Convert.ToHexStringLower(span) }, 4);
            }
            // A finite float becomes a JSON number. Only NaN and infinities take the hex-object
            // form above.
            return ((JsonNode)asFloat, 4);
        }

        if (FixedStringTypes.Contains(col.Type))
        {
            // The decoder gets the whole declared width, padding included.
            return (ShnEncoding.DecodeText(body.AsSpan(pos, col.Length), encoding), col.Length);
        }

        if (col.Type == TrailingStringType)
        {
            // This is the same width rule as in CollectStringSpans, and the two must stay
            // identical or phases 1 and 2 disagree.
            int trailingWidth = rowLength - defaultRecordLength + col.Length;
            if (trailingWidth < 0)
                throw new ShnError($"column {ShnEncoding.Quote(col.Name)}: computed trailing-string width {trailingWidth} < 0");
            return (ShnEncoding.DecodeText(body.AsSpan(pos, trailingWidth), encoding), trailingWidth);
        }

        // Any other type (e.g. the byte-array types 28/29/30) is rendered as the hex of its declared bytes.
        return (Convert.ToHexStringLower(body.AsSpan(pos, col.Length)), col.Length);
    }

    /// <summary>
    /// Like <see cref="Read"/>, but keeps the decrypted payload as bytes and records where each row begins and where each
    /// column sits inside a row, instead of rendering the rows into JSON.
    /// </summary>
    public static ShnRaw ReadRaw(string path, string? forceEncoding = null)
    {
        var fileBytes = File.ReadAllBytes(path);
        if (fileBytes.Length < PayloadAt)
            throw new ShnError($"{path}: too small ({fileBytes.Length} bytes) to be a .shn file");

        int totalSize = BinaryPrimitives.ReadInt32LittleEndian(fileBytes.AsSpan(SizeFieldAt));
        int payloadLength = totalSize - PayloadAt;
        if (payloadLength < 0 || PayloadAt + payloadLength > fileBytes.Length)
            throw new ShnError($"{path}: declared total size {totalSize} implies a payload of {payloadLength} bytes, which does not fit in a {fileBytes.Length}-byte file");

        byte[] body = ShnCipher.Transform(fileBytes.AsSpan(PayloadAt, payloadLength));
        if (body.Length < 16)
            throw new ShnError($"{path}: decrypted payload is only {body.Length} bytes, too small for a header");

        uint recordCount = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(4));
        uint unitSize = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(8));
        uint numCols = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(12));
        int pos = 16;

        var columns = new List<ShnColumn>();
        for (int i = 0; i < numCols; i++)
        {
            string name = ShnEncoding.DecodeTextLenient(body.AsSpan(pos, ColumnNameLen), "cp1252").Trim();
            pos += ColumnNameLen;
            int colType = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
            int colLength = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos + 4));
            pos += 8;
            bool wasEmpty = name.Length == 0;
            columns.Add(new ShnColumn
            {
                Name = wasEmpty ? $"UnkCol{i}" : name,
                Type = colType,
                Length = colLength,
                NameWasEmpty = wasEmpty,
            });
        }

        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].Type == TrailingStringType && i != columns.Count - 1)
            {
                throw new ShnError($"{path}: column {ShnEncoding.Quote(columns[i].Name)} is type {TrailingStringType} (trailing string) but is not the last column -- this file's layout is not one this reader understands");
            }
        }

        int defaultRecordLength = 2 + columns.Sum(c => c.Length);
        if (defaultRecordLength != unitSize)
        {
            throw new ShnError($"{path}: columns sum to a {defaultRecordLength}-byte record but the file's own header says {unitSize} -- this file may not actually be a .shn, or the column parse above went wrong");
        }

        bool hasTrailing = columns.Count > 0 && columns[^1].Type == TrailingStringType;

        // String spans are only needed when the encoding still has to be detected.
        List<byte[]>? stringCellSpans = forceEncoding == null ? new List<byte[]>() : null;
        // Each entry points at a record's 2-byte length prefix, not at its first column.
        var rowOffsets = new int[(int)recordCount];
        var columnOffsets = new int[columns.Count];
        int columnOffset = 0;
        for (int ci = 0; ci < columns.Count; ci++)
        {
            // Offsets are relative to the first byte after the length prefix. For a uint32, then a
            // float, then a 32-byte string, the offsets are 0, 4 and 8.
            columnOffsets[ci] = columnOffset;
            // A type-26 column adds 0 because it is always last, so no offset depends on its
            // per-row width.
            columnOffset += columns[ci].Type == TrailingStringType ? 0 : columns[ci].Type == FloatType ? 4 : columns[ci].Length;
        }

        int recordStart = pos;
        for (int rec = 0; rec < (int)recordCount; rec++)
        {
            if (recordStart + 2 > body.Length)
                throw new ShnError($"{path}: row {rec}: ran past the end of the file while reading its length prefix");
            ushort rowLength = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(recordStart));
            if (!hasTrailing && rowLength != unitSize)
            {
                throw new ShnError($"{path}: row {rec} declares length {rowLength} but the record format (no trailing-string column) requires exactly {unitSize} -- likely file corruption or a column-parse error");
            }
            if (recordStart + rowLength > body.Length)
                throw new ShnError($"{path}: row {rec}: declared length {rowLength} runs past the end of the file");

            rowOffsets[rec] = recordStart;
            int rowPos = recordStart + 2;
            foreach (var col in columns)
            {
                int consumed;
                if (FixedWidthByType.TryGetValue(col.Type, out int width))
                {
                    if (width != col.Length)
                    {
                        throw new ShnError($"{path}: row {rec}: column {ShnEncoding.Quote(col.Name)} (type {col.Type}) declares Length={col.Length} but the type's natural size is {width} -- refusing to guess which is right");
                    }
                    consumed = col.Length;
                }
                else if (col.Type == FloatType)
                {
                    consumed = 4;
                }
                else if (FixedStringTypes.Contains(col.Type))
                {
                    // Spans are gathered only when detection will run, since the list is null when
                    // an encoding was forced.
                    stringCellSpans?.Add(body[rowPos..(rowPos + col.Length)]);
                    consumed = col.Length;
                }
                else if (col.Type == TrailingStringType)
                {
                    // unitSize equals defaultRecordLength at this point, so this matches the width
                    // rule in Read.
                    consumed = rowLength - (int)unitSize + col.Length;
                    if (consumed < 0)
                        throw new ShnError($"{path}: row {rec}: column {ShnEncoding.Quote(col.Name)}: computed trailing-string width {consumed} < 0");
                    stringCellSpans?.Add(body[rowPos..(rowPos + consumed)]);
                }
                else
                {
                    consumed = col.Length;
                }
                rowPos += consumed;
            }
            recordStart += rowLength;
        }

        string resolvedEncoding;
        if (forceEncoding != null)
        {
            if (!ShnEncoding.SupportedEncodings.Contains(forceEncoding))
            {
                throw new ShnError($"{path}: --encoding {ShnEncoding.Quote(forceEncoding)} is not one this tool supports ({string.Join(", ", ShnEncoding.SupportedEncodings)})");
            }
            resolvedEncoding = forceEncoding;
        }
        else
        {
            // stringCellSpans is non-null here because it was created whenever forceEncoding is
            // null.
            resolvedEncoding = ShnEncoding.Resolve(stringCellSpans!, path);
        }

        return new ShnRaw(body, columns, resolvedEncoding, (int)recordCount, (int)unitSize, rowOffsets, columnOffsets, ShnTable.JsonKeysFor(columns));
    }

    private static readonly int[] HexBytesTypes = [28, 29, 30];
    private static readonly int[] FixedStringTypes = [9, 24];

    /// <summary>
    /// Values are each type's natural byte size. Every key needs an arm in ReadColumnValue's
    /// switch, or reading hits the internal error.
    /// </summary>
    private static readonly Dictionary<int, int> FixedWidthByType = new()
    {
        [1] = 1, [12] = 1, [16] = 1, [20] = 1, // uint8, int8
        [2] = 2, [13] = 2, [21] = 2, // uint16, int16
        [3] = 4, [11] = 4, [18] = 4, [27] = 4, [22] = 4, // uint32, int32
        // types 5 (float) and 9/24 (fixed strings) handled separately in ReadColumnValue
    };
}
