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
public static partial class ShnReader
{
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
