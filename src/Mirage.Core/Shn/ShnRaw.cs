namespace Mirage.Core.Shn;

/// <summary>
/// A table's decrypted payload with where each row's length prefix starts and where each column
/// starts inside a row (after the prefix).
/// </summary>
public sealed record ShnRaw(
    byte[] Payload, List<ShnColumn> Columns, string Encoding, int RecordCount, int UnitSize,
    int[] RowOffsets, int[] ColumnOffsets, List<string> JsonKeys);
