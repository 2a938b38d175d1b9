namespace Mirage.Core.Shn;

/// <summary>One column of a table's schema: its name, type tag and declared width in bytes.</summary>
public sealed class ShnColumn
{
    public string Name { get; set; } = "";
    public int Type { get; set; }
    public int Length { get; set; }

    /// <summary>The file gave no name; <see cref="Name"/> holds a placeholder that is not written back.</summary>
    public bool NameWasEmpty { get; set; }
}
