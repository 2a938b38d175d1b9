using Mirage;
using Mirage.Core;
using Mirage.Services;

namespace Mirage.Tests;

public sealed class AppSessionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prefs").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void PreferencesFallBackToDefaultsAndKeepWhatWasSaved()
    {
        // The "sub" folder does not exist yet, so Load has to cope with a missing file and Save
        // has to create the folder.
        var path = Path.Combine(_dir, "sub", "settings.json");
        var fresh = Preferences.Load(path);
        Assert.True(fresh.CloseToTray);
        Assert.Equal("System", fresh.Theme);
        Assert.Empty(fresh.Zones);

        fresh.Theme = "Dark";
        fresh.PasswordRefreshRate = 99;
        fresh.Zones.Add(new SavedZone("Bereich 1", new ScreenRect(10, 20, 300, 200), false));
        Assert.True(fresh.Save());
        var back = Preferences.Load(path);
        Assert.Equal(("Dark", 30), (back.Theme, back.PasswordRefreshRate));
        Assert.Equal(fresh.Zones, back.Zones);

        // A file that is not valid JSON falls back to the defaults rather than throwing.
        File.WriteAllText(path, "{ not json");
        Assert.Equal("System", Preferences.Load(path).Theme);
    }

    [Fact]
    public void SessionKeepsZonesThatStillFit()
    {
        var left = new DisplayInfo("Bildschirm 1", new ScreenRect(0, 0, 1920, 1080), true);
        var right = new DisplayInfo("Bildschirm 2", new ScreenRect(1920, 0, 1920, 1080), false);
        var prefs = Preferences.Load(Path.Combine(_dir, "s.json"));
        ZoneItem[] zones =
        [
            new(Guid.NewGuid(), "Bereich 1", new ScreenRect(100, 100, 200, 200), false),
            new(Guid.NewGuid(), "Über beide", new ScreenRect(1800, 100, 300, 200), false),
            new(Guid.NewGuid(), "Bildschirm 2", right.Bounds, true),
        ];
        SessionState.Capture(prefs, zones, [left, right], paused: true);
        Assert.True(prefs.LastSessionPaused);

        Assert.Equal((3, 0), (SessionState.Resolve(prefs, [left, right]).Zones.Count, SessionState.Resolve(prefs, [left, right]).SkippedCount));
        // Without the second screen, the zone spanning x 1800–2100 and the monitor zone both drop
        // out, and only the zone wholly on screen 1 stays.
        var plan = SessionState.Resolve(prefs, [left]);
        Assert.Equal(["Bereich 1"], plan.Zones.Select(z => z.Name));
        Assert.Equal(2, plan.SkippedCount);
        // When the second screen grows to 2560 × 1440, exactly one of the three saved zones is
        // skipped.
        var moved = SessionState.Resolve(prefs, [left, right with { Bounds = new ScreenRect(1920, 0, 2560, 1440) }]);
        Assert.Equal(1, moved.SkippedCount);
    }
}
