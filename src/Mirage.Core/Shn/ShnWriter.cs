/*
 * Serializes an in-memory SHN table to disk. Write validates and packs the column definitions and
 * every row into a plaintext buffer, then passes the whole buffer to ShnCipher.Transform and
 * writes the crypt header, total size and ciphertext. WriteColumnValue dispatches each row value
 * by column type to the integer, float, fixed-string, trailing-string or hex encoders, which share
 * ExpectString, ParseHex and DescribeKind for validation and error text. Encoder errors are
 * rethrown as ShnError with row and column context. The output file is opened only after all
 * validation passes, so a failed write leaves an existing file untouched.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Mirage.Core.Shn;

public static class ShnWriter
{
    private const int ColumnNameLen = 48; // COLUMN_NAME_LEN
    private const int TrailingStringType = 26; // ColumnType.String
    private const int FloatType = 5;
    /// <summary>
    /// Added to the ciphertext length to form the size value written after the crypt header; for
    /// example, a 1000-byte ciphertext gives 1036.
    /// </summary>
    private const int PayloadAt = 36;
    private static readonly int[] HexBytesTypes = { 28, 29, 30 };
    private static readonly int[] FixedStringTypes = { 9, 24 }; // UnicodeString, CyrillicString

    /// <summary>Serialize <paramref name="table"/> to <paramref name="path"/>: header, column
    /// definitions and u16-length-prefixed rows, encrypted and written behind the crypt header
    /// and the total file size.</summary>
    public static void Write(ShnTable table, string path)
    {
        // JsonKeysFor is indexed in column order here, so jsonKeys[i] names the row property for
        // Columns[i]. The set form serves the exact-key check on each row.
        List<string> jsonKeys = ShnTable.JsonKeysFor(table.Columns);
        var jsonKeySet = new HashSet<string>(jsonKeys);

        using var plain = new MemoryStream();
        // leaveOpen keeps plain usable after this writer is disposed at the end of the block, and
        // that disposal flushes it before plain.ToArray() reads the bytes.
        using (var w = new BinaryWriter(plain, Encoding.ASCII, leaveOpen: true))
        {
            w.Write(table.Header);
            // The row count comes from the list itself, not from a stored field, and is cast to an
            // unsigned 32-bit value.
            w.Write((uint)table.Rows.Count);
            w.Write((uint)table.DefaultRecordLength);
            w.Write((uint)table.Columns.Count);
            foreach (ShnColumn col in table.Columns)
            {
                // `name = col["Name"] or ""` -- see the identical comment in
                // ShnJson.cs's ParseTable1 Dump path for why this matters.
                string name = col.NameWasEmpty ? "" : col.Name;
                byte[] nameBytes;
                // If the encoder throws EncoderFallbackException on an unmappable character, it is
                // rethrown as ShnError naming the column.
                try { nameBytes = ShnEncoding.Get("cp1252").GetBytes(name); }
                catch (EncoderFallbackException ex)
                {
                    throw new ShnError(
                        $"column name {ShnEncoding.Quote(col.Name)} cannot be encoded as cp1252: {ex.Message}");
                }
                // The limit is ColumnNameLen - 1, so the fixed field always keeps at least one
                // trailing zero byte; a 47-byte name passes and a 48-byte name fails.
                if (nameBytes.Length > ColumnNameLen - 1)
                {
                    throw new ShnError(
                        $"column name {ShnEncoding.Quote(col.Name)} is {nameBytes.Length} bytes, longer than the {ColumnNameLen - 1} allowed");
                }
                var fixedName = new byte[ColumnNameLen];
                nameBytes.CopyTo(fixedName, 0); // zero-padded, same as Python's ljust(...,"\x00")
                w.Write(fixedName);
                // Type and Length follow the name, and Length is the size the per-type encoders
                // below check their output against.
                w.Write(col.Type);
                w.Write(col.Length);
            }

            for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
            {
                JsonObject rowDict = table.Rows[rowIndex];
                var rowKeys = new HashSet<string>(rowDict.Select(kv => kv.Key));
                // Each row must have exactly the column keys: extra keys are rejected rather than
                // dropped, and the message lists missing and unexpected keys sorted, so it reads
                // the same on every run.
                if (!rowKeys.SetEquals(jsonKeySet))
                {
                    var missing = jsonKeySet.Except(rowKeys).OrderBy(x => x).ToList();
                    var unexpected = rowKeys.Except(jsonKeySet).OrderBy(x => x).ToList();
                    var problems = new List<string>();
                    if (missing.Count > 0) problems.Add($"missing [{string.Join(", ", missing)}]");
                    if (unexpected.Count > 0) problems.Add($"unexpected [{string.Join(", ", unexpected)}]");
                    throw new ShnError(
                        $"row {rowIndex}: {string.Join(", ", problems)} " +
                        $"(expected exactly [{string.Join(", ", jsonKeySet.OrderBy(x => x))}])");
                }

                // Each row is built in its own buffer first because its length prefix must be
                // known before the row bytes are written.
                using var rowBuf = new MemoryStream();
                using (var r = new BinaryWriter(rowBuf, Encoding.ASCII, leaveOpen: true))
                {
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        ShnColumn col = table.Columns[i];
                        string jsonKey = jsonKeys[i];
                        // The key is present after the set check, but its value can still be JSON
                        // null, which the encoders reject through DescribeKind.
                        try { WriteColumnValue(r, col, rowDict[jsonKey]!, table.Encoding); }
                        catch (ShnError ex)
                        {
                            // Encoder errors carry no row context, so it is prefixed here; only
                            // ShnError is wrapped.
                            throw new ShnError($"row {rowIndex}, column {ShnEncoding.Quote(jsonKey)}: {ex.Message}");
                        }
                    }
                }
                // The prefix counts its own two bytes: a row holding one u32 and one u16 has a
                // 6-byte body and a prefix of 8.
                int rowLength = 2 + (int)rowBuf.Length;
                if (rowLength > 65535)
                {
                    throw new ShnError($"row {rowIndex}: row is {rowLength} bytes, too large for the u16 length prefix");
                }
                w.Write((ushort)rowLength);
                w.Write(rowBuf.ToArray());
            }
        }

        // The whole plaintext, header fields included, is transformed in one call, while the crypt
        // header and size stay outside it.
        byte[] encrypted = ShnCipher.Transform(plain.ToArray());
        int totalSize = PayloadAt + encrypted.Length;
        // FileMode.Create truncates any existing file, but this happens only after every row above
        // has been validated.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var bw = new BinaryWriter(fs);
        bw.Write(table.CryptHeader);
        bw.Write(totalSize);
        bw.Write(encrypted);
    }

    private static void WriteColumnValue(BinaryWriter w, ShnColumn col, JsonNode? value, string encoding)
    {
        int t = col.Type;
        switch (t)
        {
            // These type codes are integer columns, and WriteInteger picks the exact width for
            // each code.
            case 1 or 2 or 3 or 11 or 12 or 13 or 16 or 18 or 20 or 21 or 22 or 27:
                WriteInteger(w, col, value);
                return;
            case 5:
                WriteFloat(w, col, value);
                return;
        }

        // Any type not matched by the integer, float, fixed-string or trailing-string cases falls
        // through to the hex path at the end.
        if (FixedStringTypes.Contains(col.Type))
        {
            string s = ExpectString(value, col);
            w.Write(ShnEncoding.EncodeFixedText(s, col.Length, encoding));
            return;
        }
        if (col.Type == TrailingStringType)
        {
            // Trailing strings have no fixed width: they are the encoded bytes plus a NUL, so
            // their size is not checked against col.Length.
            byte[] stringBytes = ShnEncoding.EncodeTextExact(ExpectString(value, col), encoding);
            w.Write(stringBytes);
            w.Write((byte)0); // terminating NUL
            return;
        }
        // Hex values must decode to exactly col.Length bytes; for example, "0A1B" gives 2 bytes
        // and fits only a column whose Length is 2.
        byte[] hex = ParseHex(ExpectString(value, col, what: "a hex string"), col);
        if (hex.Length != col.Length)
        {
            throw new ShnError($"column {ShnEncoding.Quote(col.Name)}: hex value is {hex.Length} bytes, declared Length is {col.Length}");
        }
        w.Write(hex);
    }

    private static void WriteInteger(BinaryWriter w, ShnColumn col, JsonNode? value)
    {
        // Bools are rejected before the integer parse, with a message asking for an explicit 0 or
        // 1.
        if (ShnJsonNumbers.IsBool(value))
        {
            throw new ShnError($"expected an integer, got a bool ({value}) -- write 0/1 explicitly if that's intended");
        }
        if (!ShnJsonNumbers.TryGetInteger(value, out long n))
        {
            throw new ShnError($"expected an integer, got {DescribeKind(value)}");
        }

        try
        {
            // Each case checks the declared Length against the natural width, and the checked cast
            // turns out-of-range values into OverflowException; for example, n = 300 in a type 1
            // column throws and is reported as "300 does not fit in type 1".
            switch (col.Type)
            {
                case 1 or 12 or 16: CheckedWrite(w, col, () => w.Write(checked((byte)n)), 1); break;
                case 20: CheckedWrite(w, col, () => w.Write(checked((sbyte)n)), 1); break;
                case 2: CheckedWrite(w, col, () => w.Write(checked((ushort)n)), 2); break;
                case 13 or 21: CheckedWrite(w, col, () => w.Write(checked((short)n)), 2); break;
                case 3 or 11 or 18 or 27: CheckedWrite(w, col, () => w.Write(checked((uint)n)), 4); break;
                case 22: CheckedWrite(w, col, () => w.Write(checked((int)n)), 4); break;
            }
        }
        catch (OverflowException ex)
        {
            throw new ShnError($"{n} does not fit in type {col.Type}: {ex.Message}");
        }
    }

    private static void CheckedWrite(BinaryWriter w, ShnColumn col, Action write, int naturalSize)
    {
        // The size check runs before the write delegate, so a mismatch leaves nothing written to
        // the row buffer.
        if (naturalSize != col.Length)
        {
            throw new ShnError($"column {ShnEncoding.Quote(col.Name)}: packed size {naturalSize} != declared Length {col.Length}");
        }
        write();
    }

    private static void WriteFloat(BinaryWriter w, ShnColumn col, JsonNode? value)
    {
        // An object carrying an _f32_hex string skips number conversion and writes its four bytes
        // verbatim, so exact bit patterns round-trip.
        if (value is JsonObject obj && obj.TryGetPropertyValue("_f32_hex", out JsonNode? f32Node)
            && f32Node is JsonValue f32Value && f32Value.TryGetValue<string>(out string? f32HexText))
        {
            byte[] raw;
            try { raw = Convert.FromHexString(f32HexText); }
            catch (FormatException ex) { throw new ShnError($"column {ShnEncoding.Quote(col.Name)}: {ex.Message}"); }
            if (raw.Length != 4) throw new ShnError($"column {ShnEncoding.Quote(col.Name)}: _f32_hex must be 4 bytes, got {raw.Length}");
            w.Write(raw); // raw bytes written as given instead of re-encoding them
            return;
        }
        if (ShnJsonNumbers.IsBool(value))
        {
            throw new ShnError($"expected a number (or {{'_f32_hex': ...}}), got a bool ({value})");
        }
        if (!ShnJsonNumbers.TryGetDouble(value, out double floatValue))
        {
            throw new ShnError($"expected a number (or {{'_f32_hex': ...}}), got {DescribeKind(value)}");
        }
        // Only finite values beyond the float range, such as 1e39, are rejected; NaN and
        // infinities pass this check and are cast directly.
        if (double.IsFinite(floatValue) && (floatValue > float.MaxValue || floatValue < float.MinValue))
        {
            throw new ShnError(
                $"{floatValue} does not fit in a 32-bit float without overflowing to infinity -- " +
                $"use {{'_f32_hex': ...}} directly if an infinite/NaN value is actually intended");
        }
        w.Write((float)floatValue);
    }

    private static byte[] ParseHex(string value, ShnColumn col, string what = "a hex string")
    {
        string[] parts = value.Split(':');
        // Two all-digit parts around a colon, such as "12:34", are refused with a pointer to
        // re-dump. Other input goes to the hex decoder, which needs an even number of hex digits.
        if (parts.Length == 2 && parts.All(p => p.Length > 0 && p.All(char.IsDigit)))
        {
            throw new ShnError(
                $"column {ShnEncoding.Quote(col.Name)}: {ShnEncoding.Quote(value)} looks like the OLD " +
                $"'first:second' decimal-pair format this tool no longer uses for type 29 -- re-dump this file " +
                $"to get the correct hex-string representation instead of hand-converting the old value " +
                $"(see MIRAGE_SHN_README.md)");
        }
        try { return Convert.FromHexString(value); }
        catch (FormatException ex)
        {
            throw new ShnError($"column {ShnEncoding.Quote(col.Name)}: {value} is not valid {what}: {ex.Message}");
        }
    }

    private static string ExpectString(JsonNode? value, ShnColumn col, string what = "a string")
    {
        // Only JSON string values are accepted; a number such as 5 is reported as the wrong kind
        // rather than converted.
        if (value is not JsonValue jsonValue || !jsonValue.TryGetValue<string>(out string? s))
        {
            throw new ShnError($"expected {what}, got {DescribeKind(value)}");
        }
        return s;
    }

    /// <summary>
    /// The bool pattern comes before the fallback so bools are named as such, while other JSON
    /// values fall back to their .NET type name.
    /// </summary>
    private static string DescribeKind(JsonNode? value) => value switch
    {
        null => "null",
        JsonArray => $"a list ({value})",
        JsonObject => $"an object ({value})",
        JsonValue jv when jv.TryGetValue<bool>(out var b) => $"a bool ({b})",
        _ => $"{value.GetType().Name} ({value})",
    };
}
