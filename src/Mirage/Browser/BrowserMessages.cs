/*
 * Two immutable records exchanged with the browser side: a frame describing one window's identity,
 * DPI, client area and rectangles, and a reply carrying connection, enable, pause, rate and state
 * settings.
 */
using System.Text.Json;
using Mirage.Core;

namespace Mirage.Browser;

internal sealed record BrowserFrame
{
    public long Window { get; init; }
    public int ProcessId { get; init; }
    public uint Dpi { get; init; }
    public ScreenRect Client { get; init; }
    public ScreenRect[] Rects { get; init; } = Array.Empty<ScreenRect>();
    public long CapturedAt { get; init; }
    public int SelectedCount { get; init; }
    /// <summary>
    /// BrowserWindow.Matches compares only Window, ProcessId, Dpi and client size, never Rects or
    /// State.
    /// </summary>
    public string State { get; init; } = "waiting";
}

internal sealed record BrowserReply
{
    public bool Connected { get; init; }
    public bool Enabled { get; init; } = true;
    public bool Paused { get; init; }
    public int ActiveCount { get; init; }
    public int Rate { get; init; } = 6;
    public string ClearToken { get; init; } = "";
    public string State { get; init; } = "offline";
}
