using System.Text.Json;
using Mirage.Core;

namespace Mirage.Tests;

public sealed class OverlayTests
{
    [Fact]
    public void ScreenRectTravelsAsItsFourFields()
    {
        var rect = new ScreenRect(-10, 20, 300, 40);
        var json = JsonSerializer.Serialize(rect, JsonSerializerOptions.Web);
        Assert.Equal("{\"x\":-10,\"y\":20,\"width\":300,\"height\":40}", json);
        var back = JsonSerializer.Deserialize<ScreenRect>(json, JsonSerializerOptions.Web);
        Assert.True(back == rect);
        // Right = x + width (-10 + 300 = 290); Bottom = y + height (20 + 40 = 60).
        Assert.Equal((290, 60), (back.Right, back.Bottom));
        // Equal values count once, so equality is by the four fields.
        Assert.Single(new[] { rect, back }.Distinct());
    }

    [Fact]
    public void OverlayManagerRefusesLongLabelsAndOtherPlatforms()
    {
        // A 65-character label throws ArgumentOutOfRangeException even off Windows. The length
        // check runs before the platform check.
        Assert.Throws<ArgumentOutOfRangeException>(() => new OverlayManager(new string('x', 65)));
        if (!OperatingSystem.IsWindows())
            Assert.Throws<PlatformNotSupportedException>(() => new OverlayManager("Mirage"));
    }
}
