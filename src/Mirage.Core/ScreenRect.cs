using System.Text.Json.Serialization;

namespace Mirage.Core;

/// <summary>
/// A rectangle on the virtual screen in physical pixels. Compared by value; travels as JSON with
/// its four fields only.
/// </summary>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height)
{
    [JsonIgnore] public int Right => X + Width;
    [JsonIgnore] public int Bottom => Y + Height;
}
