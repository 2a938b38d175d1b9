namespace Mirage.Services;

/// <summary>Ein Fenster der Liste „Ausgeblendete Fenster“ (oder der Auswahl im Dialog).</summary>
internal sealed class ExcludedWindowItem(nint handle, string title, string processName)
{
    public nint Handle { get; } = handle;
    public string Title { get; } = title;
    public string ProcessName { get; } = processName;
    /// <summary>
    /// Items start Pending. StateText and ToString read State on every call, so they follow later
    /// changes.
    /// </summary>
    public WindowExclusionState State { get; set; } = WindowExclusionState.Pending;

    /// <summary>
    /// Any value outside the listed states shows "unbekannt".
    /// </summary>
    public string StateText => State switch
    {
        WindowExclusionState.Pending => "wird ausgeblendet",
        WindowExclusionState.Active => "ausgeblendet",
        WindowExclusionState.Paused => "pausiert",
        WindowExclusionState.Restored => "wieder sichtbar",
        WindowExclusionState.WindowClosed => "geschlossen",
        WindowExclusionState.ChangedExternally => "von einem anderen Programm geändert",
        WindowExclusionState.Failed => "nicht ausgeblendet",
        _ => "unbekannt",
    };

    public override string ToString() => $"{Title} ({ProcessName}) · {StateText}";
}
