using System.Text.Json.Nodes;
using Mirage.Core.Shn;

namespace Mirage.Tests;

public sealed class ShnTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("shn").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static ShnTable Sample()
    {
        // Two columns share the name "Id". In rows the second is keyed "Id#2". "Text" has length 0
        // and holds text of any length.
        var columns = new List<ShnColumn>
        {
            new() { Name = "Id", Type = 3, Length = 4 },
            new() { Name = "Small", Type = 1, Length = 1 },
            new() { Name = "Signed", Type = 20, Length = 1 },
            new() { Name = "Word", Type = 2, Length = 2 },
            new() { Name = "Short", Type = 13, Length = 2 },
            new() { Name = "Int", Type = 22, Length = 4 },
            new() { Name = "Rate", Type = 5, Length = 4 },
            new() { Name = "Name", Type = 9, Length = 16 },
            new() { Name = "Key", Type = 29, Length = 4 },
            new() { Name = "Id", Type = 2, Length = 2 },
            new() { Name = "Text", Type = 26, Length = 0 },
        };
        JsonObject Row(long id, double rate, string name, string text) => new()
        {
            ["Id"] = id, ["Small"] = 255L, ["Signed"] = -5L, ["Word"] = 65535L, ["Short"] = -300L,
            ["Int"] = -70000L, ["Rate"] = rate, ["Name"] = name, ["Key"] = "0a0b0c0d", ["Id#2"] = 7L, ["Text"] = text,
        };
        var nanRow = Row(2, 0, "zwei", "");
        // Rate is given in its "_f32_hex" raw-bytes form, which must survive writing and reading
        // unchanged.
        nanRow["Rate"] = new JsonObject { ["_f32_hex"] = "0100c07f" };
        return new ShnTable
        {
            CryptHeader = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray(),
            Header = 0x1234,
            Columns = columns,
            Rows = [Row(1, 1.5, "eins", "a longer trailing text"), nanRow],
            Encoding = "cp1252",
        };
    }

    private string Written(ShnTable table, string name = "t.shn")
    {
        var path = Path.Combine(_dir, name);
        ShnWriter.Write(table, path);
        return path;
    }

    [Fact]
    public void WrittenTableReadsBackEqual()
    {
        var table = ShnReader.Read(Written(Sample()));

        Assert.Equal(0x1234u, table.Header);
        Assert.Equal(Sample().CryptHeader, table.CryptHeader);
        Assert.Equal(Sample().Columns.Select(c => (c.Name, c.Type, c.Length)), table.Columns.Select(c => (c.Name, c.Type, c.Length)));
        Assert.Equal(Sample().Rows.Select(r => r.ToJsonString()), table.Rows.Select(r => r.ToJsonString()));
    }

    [Fact]
    public void JsonTextWritesBackTheSameBytes()
    {
        var first = Written(Sample());
        var table = ShnReader.Read(first);
        // Passing the rows through JSON text must not change any number's form, so the rewritten
        // file is byte-identical.
        var text = new JsonArray(table.Rows.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString();
        table.Rows = JsonNode.Parse(text)!.AsArray().Select(n => n!.AsObject()).ToList();

        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(Written(table, "again.shn")));
    }

    [Fact]
    public void RawOffsetsPointAtCellsAndADiffIsLocated()
    {
        var raw = ShnReader.ReadRaw(Written(Sample()));
        int word = raw.Columns.FindIndex(c => c.Name == "Word");
        // A row's cells start 2 bytes after its row offset. Word holds 65535, so the cell reads FF
        // FF.
        int cell = raw.RowOffsets[1] + 2 + raw.ColumnOffsets[word];
        Assert.Equal(new byte[] { 0xFF, 0xFF }, raw.Payload[cell..(cell + 2)]);

        var changed = (byte[])raw.Payload.Clone();
        changed[cell + 1] = 0;
        // The first differing byte is mapped back to row, column and byte within the field.
        int first = Enumerable.Range(0, changed.Length).First(i => changed[i] != raw.Payload[i]);
        Assert.Equal("row 1, column 'Word', byte 1 within that field.",
            ShnReader.LocateDiffInRows(changed, raw.Columns, raw.RecordCount, raw.UnitSize, first));
        // Decrypting the file by its name must yield the same payload ReadRaw produced.
        var decrypted = ShnReader.DecryptPayload(File.ReadAllBytes(Path.Combine(_dir, "t.shn")), "t.shn");
        Assert.Equal(raw.Payload, decrypted);
    }

    [Fact]
    public void BadInputIsRefused()
    {
        var path = Written(Sample());
        // An unknown encoding name is refused.
        Assert.Throws<ShnError>(() => ShnReader.Read(path, "latin9"));

        // A file cut to 50 bytes is refused.
        File.WriteAllBytes(path, File.ReadAllBytes(path)[..50]);
        Assert.Throws<ShnError>(() => ShnReader.Read(path));

        var table = Sample();
        // 300 does not fit in one byte. The error names the row.
        table.Rows[0]["Small"] = 300L;
        var error = Assert.Throws<ShnError>(() => Written(table, "bad.shn"));
        Assert.Contains("row 0", error.Message);
        // A fractional value in an integer column is refused as well.
        table.Rows[0]["Small"] = 1.5;
        Assert.Throws<ShnError>(() => Written(table, "bad.shn"));
    }
}
