using Mirage.Core;

namespace Mirage;

/// <summary>Ein abgedeckter Bereich in der Liste der Startseite.</summary>
public sealed class ZoneItem(Guid id, string name, ScreenRect bounds, bool isMonitor)
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public ScreenRect Bounds { get; } = bounds;
    public bool IsMonitor { get; } = isMonitor;

    /// <summary>Segoe-Fluent-Symbol: Bildschirm oder Auswahlrechteck.</summary>
    public string Glyph => IsMonitor ? "\uE7F4" : "\uF407";

    public string Details => $"{Bounds.Width} × {Bounds.Height} px · Position {Bounds.X}, {Bounds.Y}";
}
