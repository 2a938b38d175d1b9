/*
 * Names the states a window exclusion can take, including paused, restored and failed.
 */
using System.Timers;
using Microsoft.UI.Xaml;

namespace Mirage.Services;

internal enum WindowExclusionState
{
    Pending,
    Active,
    Paused,
    Restored,
    WindowClosed,
    ChangedExternally,
    Failed,
    Unknown
}
