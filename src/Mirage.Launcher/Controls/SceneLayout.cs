namespace Mirage.Launcher.Controls;

/// <summary>Where each baked scene image sits on the 1280 × 720 stage.</summary>
public static class SceneLayout
{
    public static readonly IReadOnlyDictionary<string, (double Left, double Top, double Width, double Height)> Box = Build();

    private static Dictionary<string, (double, double, double, double)> Build()
    {
        var box = new Dictionary<string, (double, double, double, double)>
        {
            ["midsmoke_base"] = (0, 0, 560, 420),
            ["smoke_base"] = (0, 440, 1280, 280),
            ["scrims"] = (0, 0, 1280, 720),
            ["logo"] = (24, 12, 240, 80),
        };
        // The figures stand left of centre: the back layer a little smaller and behind.
        foreach (var id in new[] { "fighter", "cleric", "archer", "mage", "joker", "crusader" })
        {
            box[$"fig_{id}_front"] = (120, 40, 560, 680);
            box[$"fig_{id}_back"] = (60, 90, 480, 600);
        }
        return box;
    }
}
