using Mirage.Core;

namespace Mirage.Services;

/// <summary>Ein angeschlossener Bildschirm; <see cref="Bounds"/> in physischen Pixeln.</summary>
public sealed record DisplayInfo(string Name, ScreenRect Bounds, bool IsPrimary);
