using Mirage.Core;

namespace Mirage.Services;

/// <summary>Die Bereiche einer Sitzung, wie sie gespeichert und beim Start wiederhergestellt werden.</summary>
internal static class SessionState
{
    internal sealed record Plan(IReadOnlyList<SavedZone> Zones, int SkippedCount);

    /// <summary>
    /// Die gespeicherten Bereiche, die zu den jetzigen Bildschirmen passen: ein ganzer Bildschirm nur,
    /// wenn es ihn genau so noch gibt, ein Bereich nur, wenn jede Ecke auf einem Bildschirm liegt.
    /// Die übrigen werden gezählt.
    /// </summary>
    public static Plan Resolve(Preferences preferences, IReadOnlyList<DisplayInfo> displays)
    {
        var kept = preferences.Zones.Where(zone => zone.IsMonitor
            ? displays.Any(d => d.Bounds == zone.Bounds)
            : zone.Bounds.Width > 0 && zone.Bounds.Height > 0 && Corners(zone.Bounds).All(p => displays.Any(d => Inside(d.Bounds, p)))).ToList();
        return new Plan(kept, preferences.Zones.Count - kept.Count);
    }

    /// <summary>Hält die Bereiche, die Bildschirme und die Pause in den Einstellungen fest.</summary>
    public static void Capture(Preferences preferences, IEnumerable<ZoneItem> zones, IReadOnlyList<DisplayInfo> displays, bool paused)
    {
        preferences.Zones = zones.Select(z => new SavedZone(z.Name, z.Bounds, z.IsMonitor)).ToList();
        preferences.Displays = displays.ToList();
        preferences.LastSessionPaused = paused;
    }

    private static IEnumerable<(int X, int Y)> Corners(ScreenRect r) =>
        [(r.X, r.Y), (r.Right - 1, r.Y), (r.X, r.Bottom - 1), (r.Right - 1, r.Bottom - 1)];

    private static bool Inside(ScreenRect r, (int X, int Y) p) => p.X >= r.X && p.X < r.Right && p.Y >= r.Y && p.Y < r.Bottom;
}
