/*
 * Keeps, for each screen rectangle it is given, a click-through host window with monitor-only
 * display affinity, plus a frame window and an optional text tag that are excluded from capture,
 * all tied to one UI thread. A hidden controller window made in the constructor receives the
 * timers and the session, power and display messages, and one window procedure paints every window
 * of the private class and reacts to those messages. A 100 ms timer re-raises hosts, then visible
 * frames and tags, then picker windows, while a 450 ms timer drives a short reveal blink. Failures
 * in Update, Resume and the window procedure pause and hide all overlays and report through
 * Faulted; Add instead undoes only its own entry.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Mirage.Core;

/// <summary>
/// Legt während der Aufnahme Overlays über die ausgewählten Bildschirm- und Fensterbereiche, die nur auf dem
/// Monitor dargestellt werden, und zeigt eine sichtbare, von Aufnahmen ausgeschlossene Umrandung. Die Overlays
/// lassen Klicks unverändert zur darunterliegenden Anwendung durch.
/// </summary>
public sealed class OverlayManager : IDisposable
{
    /// <summary>
    /// Timer ids on the controller window; WM_TIMER hands them back as wParam, which the window
    /// procedure compares to choose the z-order pass or the reveal step.
    /// </summary>
    private const nuint ZOrderTimer = 1;
    private const nuint RevealTimer = 2;
    /// <summary>
    /// Color key: the class background brush and the hosts' layered color key both use it, so
    /// anything filled with it shows as fully transparent.
    /// </summary>
    private const uint TransparencyKey = 0x00FF00FF;
    private const uint MarkerColor = 0x00FFDB72;
    private const uint LabelBackground = 0x002D2926;
    /// <summary>
    /// Display affinities applied by SetAndVerifyAffinity: hosts get the monitor-only value, frames
    /// and tags the exclude-from-capture value.
    /// </summary>
    private const uint AffinityMonitor = 0x01;
    private const uint AffinityExcludeFromCapture = 0x11;
    /// <summary>
    /// Frame width in pixels before clamping; SetBorderRegion cuts it to half of the shorter side
    /// for small regions.
    /// </summary>
    private const int BorderThickness = 4;
    /// <summary>
    /// Every overlay is a layered, topmost, click-through tool window that never takes activation;
    /// the controller uses only the tool-window and no-activate bits.
    /// </summary>
    private const uint OverlayStyles = OverlayNative.WsExLayered | OverlayNative.WsExTopmost |
        OverlayNative.WsExTransparent | OverlayNative.WsExToolWindow | OverlayNative.WsExNoActivate;
    /// <summary>
    /// Holds the delegate given to the window class, so the GC keeps it alive as long as native
    /// code can call it.
    /// </summary>
    private readonly OverlayNative.WindowProc _windowProc;
    private readonly string? _markerLabel;
    private readonly uint _threadId;
    /// <summary>
    /// A unique class name per instance lets several managers register their own class without a
    /// name clash.
    /// </summary>
    private readonly string _className = "Mirage.Overlay." + Guid.NewGuid().ToString("N");
    private readonly Dictionary<Guid, Entry> _entries = [];
    /// <summary>
    /// Frame window handles, looked up in WM_PAINT to choose the marker brush instead of the
    /// color-key brush.
    /// </summary>
    private readonly HashSet<nint> _markers = [];
    /// <summary>
    /// Maps a tag window to its entry so WM_PAINT can find the entry's font; it only gets items
    /// when tag text was given.
    /// </summary>
    private readonly Dictionary<nint, Entry> _labels = [];
    private nint _controller;
    private nint _brush;
    private nint _keyBrush;
    private nint _labelBrush;
    /// <summary>
    /// Windows raised above the overlays on every z-order tick.
    /// </summary>
    private nint[] _pickerWindows = [];
    private bool _classRegistered, _sessionRegistered, _disposed, _paused, _bordersVisible;
    private bool _revealVisible;
    /// <summary>
    /// 0 means no reveal is running; 1 to 3 are blink steps advanced by the reveal timer, and
    /// reaching 4 ends it.
    /// </summary>
    private int _revealPhase;

    /// <summary>
    /// Tags over 64 characters are rejected, and blank ones turn tags off entirely, so no tag brush
    /// is made and UpdateLabel does nothing. If any native step fails, the catch releases what
    /// already exists and marks the instance disposed, so a half-built manager cannot be used.
    /// </summary>
    public OverlayManager(string? markerLabel = null)
    {
        if (markerLabel?.Length > 64)
            throw new ArgumentOutOfRangeException(nameof(markerLabel));

        _markerLabel = string.IsNullOrWhiteSpace(markerLabel) ? null : markerLabel;
        _windowProc = WndProc;
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) || !Environment.Is64BitProcess)
            throw new PlatformNotSupportedException("Mirage benötigt Windows 10 Version 2004 oder neuer und einen nativen 64-Bit-Prozess.");
        _threadId = OverlayNative.GetCurrentThreadId();

        try
        {
            CheckComposition();
            _brush = OverlayNative.CreateSolidBrush(MarkerColor);
            Require(_brush != 0, "Die Bereichsmarkierung konnte nicht erstellt werden");
            _keyBrush = OverlayNative.CreateSolidBrush(TransparencyKey);
            Require(_keyBrush != 0, "Die transparente Overlay-Fläche konnte nicht erstellt werden");
            if (_markerLabel is not null)
            {
                _labelBrush = OverlayNative.CreateSolidBrush(LabelBackground);
                Require(_labelBrush != 0, "Der Markierungshinweis konnte nicht erstellt werden");
            }
            var wndClass = new OverlayNative.WindowClass
            {
                Size = (uint)Marshal.SizeOf<OverlayNative.WindowClass>(),
                Procedure = _windowProc,
                Instance = OverlayNative.GetModuleHandle(null),
                ClassName = _className,
                Background = _keyBrush,
            };
            Require(OverlayNative.RegisterClassEx(ref wndClass) != 0, "Die Overlay-Fensterklasse konnte nicht registriert werden");
            _classRegistered = true;
            // The controller is a 1 × 1 popup of the same class that is never shown; it only
            // receives timers and broadcast messages, and the window procedure skips painting and
            // hit testing for it.
            _controller = OverlayNative.CreateWindowEx(
                OverlayNative.WsExToolWindow | OverlayNative.WsExNoActivate,
                _className, "Mirage Overlay Controller", OverlayNative.WsPopup, 0, 0, 1, 1, 0, 0, OverlayNative.GetModuleHandle(null), 0);
            Require(_controller != 0, "Die Overlay-Steuerung konnte nicht erstellt werden");
            // Session changes for this session arrive at the controller; the flag below lets
            // release unregister only what was registered.
            Require(OverlayNative.WTSRegisterSessionNotification(_controller, 0), "Sitzungsänderungen konnten nicht überwacht werden");
            _sessionRegistered = true;
        }
        catch
        {
            ReleaseNativeResources();
            _disposed = true;
            throw;
        }
    }

    public event Action<string>? Faulted;
    public bool IsPaused => _paused;
    /// <summary>
    /// Reports zero while paused even though the paused entries still exist.
    /// </summary>
    public int ActiveCount => _paused || _disposed ? 0 : _entries.Count;

    /// <summary>
    /// The entry enters _entries only after all its windows exist and their affinities are
    /// verified; on failure it is destroyed and, if no entries remain, the z-order timer stops.
    /// While paused, the windows stay hidden until Resume shows them.
    /// </summary>
    public Guid Add(ScreenRect bounds)
    {
        VerifyAccess();
        // Switches this thread to per-monitor DPI awareness for the call, so the bounds, the
        // virtual-screen metrics in Validate and the new windows all use physical pixels.
        using var process = new PhysicalPixelScope();
        Validate(bounds);
        var entry = new Entry(Guid.NewGuid(), bounds);
        try
        {
            CheckComposition();
            entry.Host = CreateOverlay("Mirage Live Overlay", bounds, colorKey: true);
            SetAndVerifyAffinity(entry.Host, AffinityMonitor);
            entry.Marker = CreateOverlay("Mirage Region Border", bounds, colorKey: false);
            // Registered before its affinity is set, so DestroyEntry finds it and removes it if a
            // later step throws.
            _markers.Add(entry.Marker);
            SetAndVerifyAffinity(entry.Marker, AffinityExcludeFromCapture);
            // Cuts the frame window down to a ring; for example, 100 × 50 gives a 4-pixel frame
            // around an empty 92 × 42 inside.
            SetBorderRegion(entry.Marker, bounds.Width, bounds.Height);
            UpdateLabel(entry);
            _entries.Add(entry.Id, entry);
            if (!_paused)
            {
                StartZOrderTimer();
                // ShowEntry shows only the host; the frame and tag follow the shared rule in
                // UpdateMarkerVisibility.
                ShowEntry(entry);
                UpdateMarkerVisibility();
            }
            return entry.Id;
        }
        catch (Exception ex)
        {
            _entries.Remove(entry.Id);
            DestroyEntry(entry);
            if (_entries.Count == 0)
                OverlayNative.KillTimer(_controller, ZOrderTimer);
            RaiseFault(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Unchanged bounds return at once. A failure while moving pauses every overlay, not only this
    /// one, then raises Faulted and rethrows, since the host and frame may be left at different
    /// positions.
    /// </summary>
    public void Update(Guid id, ScreenRect bounds)
    {
        VerifyAccess();
        using var process = new PhysicalPixelScope();
        Validate(bounds);
        if (!_entries.TryGetValue(id, out var entry))
            throw new ArgumentException("Der Bereich ist nicht mehr vorhanden.", nameof(id));
        if (entry.Bounds == bounds)
            return;
        try
        {
            // The frame region is resized before the move, so the ring matches the new size when
            // the window lands there.
            SetBorderRegion(entry.Marker, bounds.Width, bounds.Height);
            Require(OverlayNative.SetWindowPos(entry.Host, OverlayNative.HWND_TOPMOST,
                bounds.X, bounds.Y, bounds.Width, bounds.Height, OverlayNative.SwpNoActivate),
                "Der Bereich konnte nicht verschoben werden");
            Require(OverlayNative.SetWindowPos(entry.Marker, OverlayNative.HWND_TOPMOST,
                bounds.X, bounds.Y, bounds.Width, bounds.Height, OverlayNative.SwpNoActivate),
                "Die Bereichsmarkierung konnte nicht verschoben werden");
            entry.Bounds = bounds;
            // Moves the tag against the new bounds and rebuilds its font if the host now sits at
            // another DPI.
            UpdateLabel(entry);
            Require(OverlayNative.InvalidateRect(entry.Host, 0, true),
                "Die transparente Overlay-Fläche konnte nicht gezeichnet werden");
            Require(OverlayNative.InvalidateRect(entry.Marker, 0, true),
                "Die Bereichsmarkierung konnte nicht gezeichnet werden");
            OverlayNative.UpdateWindow(entry.Host);
            OverlayNative.UpdateWindow(entry.Marker);
        }
        catch (Exception ex)
        {
            PauseInternal();
            RaiseFault(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Unknown ids are ignored. Removing the last entry stops both timers and clears the paused
    /// state, so the next Add shows at once.
    /// </summary>
    public void Remove(Guid id)
    {
        VerifyAccess();
        if (!_entries.Remove(id, out var entry))
            return;
        DestroyEntry(entry);
        if (_entries.Count == 0)
        {
            OverlayNative.KillTimer(_controller, ZOrderTimer);
            CancelReveal();
            _paused = false;
        }
    }

    /// <summary>
    /// Destroys every entry and resets the timers, reveal and paused state; the class, controller
    /// and brushes stay for later use.
    /// </summary>
    public void Clear()
    {
        VerifyAccess();
        OverlayNative.KillTimer(_controller, ZOrderTimer);
        CancelReveal();
        foreach (var entry in _entries.Values)
            DestroyEntry(entry);
        _entries.Clear();
        _paused = false;
    }

    public void Pause()
    {
        VerifyAccess();
        PauseInternal();
    }

    /// <summary>
    /// Every entry's bounds are checked again against the current screens, and every affinity is
    /// set and read back before anything is shown; a failure pauses again. _paused is cleared
    /// before showing so that ShouldShowMarkers can turn the frames back on.
    /// </summary>
    public void Resume()
    {
        VerifyAccess();
        using var process = new PhysicalPixelScope();
        if (!_paused)
            return;
        try
        {
            CheckComposition();
            foreach (var entry in _entries.Values)
            {
                Validate(entry.Bounds);
                SetAndVerifyAffinity(entry.Host, AffinityMonitor);
                SetAndVerifyAffinity(entry.Marker, AffinityExcludeFromCapture);
                if (entry.Label != 0)
                    SetAndVerifyAffinity(entry.Label, AffinityExcludeFromCapture);
            }
            if (_entries.Count > 0) StartZOrderTimer();
            _paused = false;
            foreach (var entry in _entries.Values)
                ShowEntry(entry);
            UpdateMarkerVisibility();
        }
        catch (Exception ex)
        {
            PauseInternal();
            RaiseFault(ex.Message);
            throw;
        }
    }

    public void SetBordersVisible(bool visible)
    {
        VerifyAccess();
        _bordersVisible = visible;
        UpdateMarkerVisibility();
    }

    /// <summary>
    /// Hält eigene, nicht aufzeichnungsgeschützte Plattformfenster oberhalb der absichtlich transparenten
    /// Aufnahmeoverlays. Die Overlays selbst behalten ihre Klickdurchlässigkeit.
    /// </summary>
    public void SetPickerWindows(IEnumerable<nint> windows)
    {
        VerifyAccess();
        ArgumentNullException.ThrowIfNull(windows);
        // Drops zero handles and duplicates, and copies the sequence at once, so later changes to
        // the caller's collection have no effect.
        _pickerWindows = [.. windows.Where(hwnd => hwnd != 0).Distinct()];
        KeepPickerWindowsAboveOverlays();
    }

    /// <summary>
    /// Spielt während des Setups eine sichtbare, zeitlich begrenzte Bestätigung der gewählten Bereiche ab.
    /// </summary>
    public void RevealAll()
    {
        // The reveal timer fires every 450 ms: phase 1 shows frames at once, phase 2 hides them at
        // 450 ms, phase 3 shows them at 900 ms, and phase 4 at 1350 ms ends the reveal, returning
        // frames to the SetBordersVisible choice. Nothing happens while paused or when there are
        // no entries.
        VerifyAccess();
        CancelReveal();
        if (_paused || _entries.Count == 0)
            return;
        try
        {
            Require(OverlayNative.SetTimer(_controller, RevealTimer, 450, 0) != 0,
                "Die Bereichsvorschau konnte nicht gestartet werden");
            _revealPhase = 1;
            _revealVisible = true;
            UpdateMarkerVisibility();
        }
        catch (Exception ex)
        {
            CancelReveal();
            RaiseFault(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// With colorKey the window's key-colored fill is see-through; without it the window is fully
    /// opaque (alpha 255) and its visible shape comes from a window region. If the layered setup
    /// fails, the window is destroyed, so the caller only ever gets a complete window.
    /// </summary>
    private nint CreateOverlay(string title, ScreenRect bounds, bool colorKey)
    {
        var hwnd = OverlayNative.CreateWindowEx(OverlayStyles, _className, title, OverlayNative.WsPopup,
            bounds.X, bounds.Y, bounds.Width, bounds.Height, 0, 0, OverlayNative.GetModuleHandle(null), 0);
        Require(hwnd != 0, "Ein Overlay-Fenster konnte nicht erstellt werden");
        try
        {
            Require(OverlayNative.SetLayeredWindowAttributes(hwnd, colorKey ? TransparencyKey : 0, 255,
                colorKey ? OverlayNative.LwaColorKey : OverlayNative.LwaAlpha),
                "Die Overlay-Transparenz konnte nicht eingerichtet werden");
        }
        catch
        {
            OverlayNative.DestroyWindow(hwnd);
            throw;
        }
        return hwnd;
    }

    private void StartZOrderTimer()
    {
        Require(OverlayNative.SetTimer(_controller, ZOrderTimer, 100, 0) != 0,
            "Die Overlay-Fensterreihenfolge konnte nicht überwacht werden");
    }

    /// <summary>
    /// Each topmost call puts a window at the top of the topmost band, so raising hosts, then
    /// frames, then tags, then picker windows leaves tags above frames above hosts, and picker
    /// windows above all. A failing call throws out to WndProc, which pauses everything.
    /// </summary>
    private void Tick()
    {
        if (_paused || _disposed)
            return;
        foreach (var entry in _entries.Values)
        {
            Require(OverlayNative.SetWindowPos(entry.Host, OverlayNative.HWND_TOPMOST, 0, 0, 0, 0,
                OverlayNative.SwpNoMove | OverlayNative.SwpNoSize | OverlayNative.SwpNoActivate),
                "Das Overlay konnte nicht im Vordergrund gehalten werden");
        }
        if (ShouldShowMarkers)
        {
            foreach (var entry in _entries.Values)
            {
                Require(OverlayNative.SetWindowPos(entry.Marker, OverlayNative.HWND_TOPMOST, 0, 0, 0, 0,
                    OverlayNative.SwpNoMove | OverlayNative.SwpNoSize | OverlayNative.SwpNoActivate),
                    "Die Bereichsmarkierung ist nicht verfügbar");
            }
            foreach (var entry in _entries.Values)
            {
                if (entry.Label == 0)
                    continue;
                Require(OverlayNative.SetWindowPos(entry.Label, OverlayNative.HWND_TOPMOST, 0, 0, 0, 0,
                    OverlayNative.SwpNoMove | OverlayNative.SwpNoSize | OverlayNative.SwpNoActivate),
                    "Der Markierungshinweis ist nicht verfügbar");
            }
        }
        KeepPickerWindowsAboveOverlays();
    }

    /// <summary>
    /// Raises each picker window that still exists. The result is not checked, so a picker window
    /// that cannot be raised never pauses the overlays.
    /// </summary>
    private void KeepPickerWindowsAboveOverlays()
    {
        foreach (var hwnd in _pickerWindows)
        {
            if (OverlayNative.IsWindow(hwnd))
            {
                OverlayNative.SetWindowPos(hwnd, OverlayNative.HWND_TOPMOST, 0, 0, 0, 0,
                    OverlayNative.SwpNoMove | OverlayNative.SwpNoSize | OverlayNative.SwpNoActivate);
            }
        }
    }

    /// <summary>
    /// While a reveal runs, its own visibility step overrides the SetBordersVisible choice; while
    /// paused, nothing is shown.
    /// </summary>
    private bool ShouldShowMarkers => !_paused && (_revealPhase == 0 ? _bordersVisible : _revealVisible);
    /// <summary>
    /// Shows or hides only frames and tags; hosts are shown by ShowEntry and hidden by
    /// PauseInternal. A tag that is shown is repainted at once.
    /// </summary>
    private void UpdateMarkerVisibility()
    {
        foreach (var entry in _entries.Values)
        {
            OverlayNative.ShowWindow(entry.Marker, ShouldShowMarkers ? OverlayNative.ShowNoActivate : OverlayNative.Hide);
            if (entry.Label == 0)
                continue;
            OverlayNative.ShowWindow(entry.Label, ShouldShowMarkers ? OverlayNative.ShowNoActivate : OverlayNative.Hide);
            if (ShouldShowMarkers)
                OverlayNative.UpdateWindow(entry.Label);
        }
    }

    private static void ShowEntry(Entry entry)
    {
        Require(OverlayNative.SetWindowPos(entry.Host, OverlayNative.HWND_TOPMOST, 0, 0, 0, 0,
            OverlayNative.SwpNoMove | OverlayNative.SwpNoSize | OverlayNative.SwpShowWindow | OverlayNative.SwpNoActivate),
            "Das Overlay konnte nicht angezeigt werden");
        Require(OverlayNative.InvalidateRect(entry.Host, 0, true),
            "Die transparente Overlay-Fläche konnte nicht gezeichnet werden");
        OverlayNative.UpdateWindow(entry.Host);
    }

    /// <summary>
    /// Hides every window but keeps them and their handles, so Resume can show them again without
    /// recreating anything.
    /// </summary>
    private void PauseInternal()
    {
        _paused = true;
        if (_controller != 0)
            OverlayNative.KillTimer(_controller, ZOrderTimer);
        CancelReveal();
        foreach (var entry in _entries.Values)
        {
            OverlayNative.ShowWindow(entry.Marker, OverlayNative.Hide);
            if (entry.Label != 0) OverlayNative.ShowWindow(entry.Label, OverlayNative.Hide);
            OverlayNative.ShowWindow(entry.Host, OverlayNative.Hide);
        }
    }

    /// <summary>
    /// Also refreshes frame visibility, so ending or cancelling a reveal returns the frames to the
    /// SetBordersVisible choice.
    /// </summary>
    private void CancelReveal()
    {
        if (_controller != 0)
            OverlayNative.KillTimer(_controller, RevealTimer);
        _revealPhase = 0;
        _revealVisible = false;
        UpdateMarkerVisibility();
    }

    /// <summary>
    /// Zeichnet die Overlay-Fenster, lässt Mausereignisse zum darunterliegenden Programm durch und pausiert
    /// bei Änderungen der Bildschirmkonfiguration, der Sitzung oder des Energiezustands. Alle übrigen
    /// Nachrichten werden an den Standardfensterprozess übergeben.
    /// </summary>
    private nint WndProc(nint hwnd, uint message, nuint wParam, nint lParam)
    {
        try
        {
            if (_disposed)
                return OverlayNative.DefWindowProc(hwnd, message, wParam, lParam);
            // Transparent hit testing and refused mouse activation apply only to overlays; the
            // controller keeps default handling.
            if (message == OverlayNative.WmNcHitTest && hwnd != _controller)
                return OverlayNative.HtTransparent;
            if (message == OverlayNative.WmMouseActivate && hwnd != _controller)
                return OverlayNative.MaNoActivate;
            // A tag is filled with the tag background and gets the centered text in its entry's
            // font. A frame is filled with the marker brush and clipped to its ring by its region.
            // A host is filled with the key brush, which the color key makes transparent.
            if (message == OverlayNative.WmPaint && hwnd != _controller)
            {
                OverlayNative.BeginPaint(hwnd, out var paint);
                try
                {
                    OverlayNative.GetClientRect(hwnd, out var rect);
                    if (_labels.TryGetValue(hwnd, out var labelEntry))
                    {
                        OverlayNative.FillRect(paint.Hdc, ref rect, _labelBrush);
                        var previousFont = OverlayNative.SelectObject(paint.Hdc, labelEntry.Font);
                        try
                        {
                            OverlayNative.SetBkMode(paint.Hdc, OverlayNative.Transparent);
                            OverlayNative.SetTextColor(paint.Hdc, MarkerColor);
                            // _labels only holds windows made by UpdateLabel, which returns early
                            // when there is no tag text, so the text is non-null here.
                            OverlayNative.DrawText(paint.Hdc, _markerLabel!, _markerLabel!.Length, ref rect,
                                OverlayNative.DtCenter | OverlayNative.DtVcenter | OverlayNative.DtSingleLine | OverlayNative.DtNoPrefix);
                        }
                        finally
                        {
                            // Puts the previous font back so the entry's font is not left selected
                            // in the paint DC.
                            if (previousFont != 0) OverlayNative.SelectObject(paint.Hdc, previousFont);
                        }
                    }
                    else
                        OverlayNative.FillRect(paint.Hdc, ref rect, _markers.Contains(hwnd) ? _brush : _keyBrush);
                }
                finally
                {
                    OverlayNative.EndPaint(hwnd, ref paint);
                }
                return 0;
            }
            // Controller timer messages are fully handled here and return 0 without reaching the
            // default procedure.
            if (message == OverlayNative.WmTimer && hwnd == _controller)
            {
                if (wParam == ZOrderTimer)
                    Tick();
                else if (wParam == RevealTimer && _revealPhase != 0)
                {
                    _revealPhase++;
                    // Traced from phase 1: the next tick gives 2, hidden; the next gives 3, shown;
                    // the next gives 4, which ends the reveal.
                    if (_revealPhase >= 4)
                        CancelReveal();
                    else
                    {
                        _revealVisible = _revealPhase == 3;
                        UpdateMarkerVisibility();
                    }
                }
                return 0;
            }
            // A display change, a console or remote disconnect, a session lock or a suspend pauses
            // the overlays, as the chosen regions may no longer fit. The not-yet-paused condition
            // makes each interruption report only once.
            bool topologyChanged = message is OverlayNative.WmDisplayChange or 0x02E0;
            bool sessionLost = message == OverlayNative.WmWtsSessionChange &&
                wParam is OverlayNative.WtsConsoleDisconnect or OverlayNative.WtsRemoteDisconnect or OverlayNative.WtsSessionLock;
            bool powerChanged = message == OverlayNative.WmPowerBroadcast && (nint)wParam == OverlayNative.PbtApmSuspend;
            if ((topologyChanged || sessionLost || powerChanged) && !_paused && _entries.Count > 0)
            {
                PauseInternal();
                RaiseFault(topologyChanged
                    ? "Die Bildschirmkonfiguration hat sich geändert. Mirage wurde pausiert; bitte Bereiche prüfen und erneut aktivieren."
                    : "Die Windows-Sitzung wurde unterbrochen. Mirage wurde pausiert; bitte nach der Rückkehr erneut aktivieren.");
            }
        }
        catch (Exception ex)
        {
            PauseInternal();
            RaiseFault(ex.Message);
        }
        // Messages that triggered a pause still reach the default procedure, as does every message
        // not returned above.
        return OverlayNative.DefWindowProc(hwnd, message, wParam, lParam);
    }

    /// <summary>
    /// Bounds must be at least 4 × 4 and lie inside the virtual screen. The sums use long, so X =
    /// int.MaxValue - 2 with Width 10 cannot wrap to a negative right edge and pass the check.
    /// </summary>
    private static void Validate(ScreenRect bounds)
    {
        if (bounds.Width < 4 || bounds.Height < 4)
            throw new ArgumentOutOfRangeException(nameof(bounds), "Ein Bereich muss mindestens 4 × 4 Pixel groß sein.");
        long right = (long)bounds.X + bounds.Width, bottom = (long)bounds.Y + bounds.Height;
        int left = OverlayNative.GetSystemMetrics(OverlayNative.SmXvirtualscreen);
        int top = OverlayNative.GetSystemMetrics(OverlayNative.SmYvirtualscreen);
        long screenRight = (long)left + OverlayNative.GetSystemMetrics(OverlayNative.SmCxvirtualscreen);
        long screenBottom = (long)top + OverlayNative.GetSystemMetrics(OverlayNative.SmCyvirtualscreen);
        if (bounds.X < left || bounds.Y < top || right > screenRight || bottom > screenBottom || right > int.MaxValue || bottom > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(bounds), "Der Bereich liegt außerhalb der aktuellen Bildschirmkonfiguration.");
    }

    /// <summary>
    /// Reads the affinity back and throws if it differs, so no window is shown with an affinity
    /// other than the one requested.
    /// </summary>
    private static void SetAndVerifyAffinity(nint hwnd, uint affinity)
    {
        Require(OverlayNative.SetWindowDisplayAffinity(hwnd, affinity), "Windows hat die Aufnahmeaffinität abgelehnt");
        Require(OverlayNative.GetWindowDisplayAffinity(hwnd, out var actual), "Die Aufnahmeaffinität konnte nicht geprüft werden");
        if (actual != affinity)
            throw new InvalidOperationException("Windows hat die angeforderte Aufnahmeaffinität nicht übernommen.");
    }

    /// <summary>
    /// A failing HRESULT becomes its matching exception, and disabled composition is reported as an
    /// error of its own.
    /// </summary>
    private static void CheckComposition()
    {
        int result = OverlayNative.DwmIsCompositionEnabled(out bool enabled);
        if (result < 0)
            Marshal.ThrowExceptionForHR(result);
        if (!enabled)
            throw new InvalidOperationException("Die Windows-Desktopkomposition ist nicht verfügbar.");
    }

    /// <summary>
    /// Subtracts an inner rectangle from the full window rectangle. For 4 × 4 the thickness becomes
    /// 2, the inner rectangle is empty and the whole window stays filled. Once SetWindowRgn
    /// succeeds, the system owns the region, so outer is zeroed to skip deleting it, while inner is
    /// always deleted.
    /// </summary>
    private static void SetBorderRegion(nint hwnd, int width, int height)
    {
        var outer = OverlayNative.CreateRectRgn(0, 0, width, height);
        nint inner = 0;
        try
        {
            Require(outer != 0, "Die Bereichsumrandung konnte nicht erstellt werden");
            int thickness = Math.Min(BorderThickness, Math.Min(width, height) / 2);
            inner = OverlayNative.CreateRectRgn(thickness, thickness, width - thickness, height - thickness);
            Require(inner != 0, "Die Bereichsumrandung konnte nicht erstellt werden");
            Require(OverlayNative.CombineRgn(outer, outer, inner, OverlayNative.RgnDiff) != 0,
                "Die Bereichsumrandung konnte nicht zugeschnitten werden");
            Require(OverlayNative.SetWindowRgn(hwnd, outer, false) != 0,
                "Die Bereichsumrandung konnte nicht zugewiesen werden");
            outer = 0;
        }
        finally
        {
            if (inner != 0)
                OverlayNative.DeleteObject(inner);
            if (outer != 0)
                OverlayNative.DeleteObject(outer);
        }
    }

    /// <summary>
    /// Per-region window handles and font. A zero handle means not yet created or already
    /// destroyed, which DestroyEntry relies on. LabelDpi is the DPI the font was built for.
    /// </summary>
    private sealed class Entry(Guid id, ScreenRect bounds)
    {
        public Guid Id { get; } = id;
        public ScreenRect Bounds { get; set; } = bounds;
        public nint Host, Marker, Label, Font;
        public uint LabelDpi;
    }

    /// <summary>
    /// Sizes and places an entry's tag window, creating it on first use. The Scale helper converts
    /// 96-DPI units and never returns less than 1; it reads dpi when called, so the fallback to 96
    /// for a zero result applies. At 144 DPI the font height is -Scale(12) = -18, which selects by
    /// character height.
    /// </summary>
    private void UpdateLabel(Entry entry)
    {
        if (_markerLabel is null)
            return;
        uint dpi = OverlayNative.GetDpiForWindow(entry.Host);
        int Scale(int value) => Math.Max(1, (int)Math.Round(value * dpi / 96.0));
        if (dpi == 0)
            dpi = 96;
        // The font is only rebuilt when missing or when the DPI changed, and the old one is
        // deleted only after the new one exists, so a failure keeps the old font.
        if (entry.Font == 0 || entry.LabelDpi != dpi)
        {
            var font = OverlayNative.CreateFont(-Scale(12), 0, 0, 0, 600, 0, 0, 0, OverlayNative.DefaultCharset, 0, 0,
                OverlayNative.ClearTypeQuality, 0, "Segoe UI");
            Require(font != 0, "Die Schrift des Markierungshinweises konnte nicht erstellt werden");
            if (entry.Font != 0) OverlayNative.DeleteObject(entry.Font);
            entry.Font = font;
            entry.LabelDpi = dpi;
        }
        // Measures the text with the entry's font selected into the host's DC, putting the
        // previous font back before the DC is released.
        var screen = OverlayNative.GetDC(entry.Host);
        Require(screen != 0, "Der Markierungshinweis konnte nicht vermessen werden");
        nint oldFont = 0;
        OverlayNative.TextSize text;
        try
        {
            oldFont = OverlayNative.SelectObject(screen, entry.Font);
            Require(oldFont != 0 && oldFont != -1, "Die Hinweisschrift konnte nicht gewählt werden");
            Require(OverlayNative.GetTextExtentPoint32(screen, _markerLabel, _markerLabel.Length, out text),
                "Der Hinweistext konnte nicht vermessen werden");
        }
        finally
        {
            if (oldFont != 0 && oldFont != -1) OverlayNative.SelectObject(screen, oldFont);
            OverlayNative.ReleaseDC(entry.Host, screen);
        }
        var anchor = new OverlayNative.Rect(entry.Bounds);
        var info = new OverlayNative.MonitorInfo { Size = (uint)Marshal.SizeOf<OverlayNative.MonitorInfo>() };
        OverlayNative.Rect work;
        // The work area of the monitor nearest the region bounds the tag; if that lookup fails,
        // the whole virtual screen is used.
        if (OverlayNative.GetMonitorInfo(OverlayNative.MonitorFromRect(ref anchor, OverlayNative.MonitorDefaultToNearest), ref info))
            work = info.Work;
        else
        {
            int left = OverlayNative.GetSystemMetrics(OverlayNative.SmXvirtualscreen), top = OverlayNative.GetSystemMetrics(OverlayNative.SmYvirtualscreen);
            work = new(new ScreenRect(left, top, OverlayNative.GetSystemMetrics(OverlayNative.SmCxvirtualscreen),
                OverlayNative.GetSystemMetrics(OverlayNative.SmCyvirtualscreen)));
        }
        // Width is text plus padding, and height is at least Scale(22); both are capped to the
        // work area. For example, at 96 DPI a 90 × 16 text gives a 110 × 22 tag.
        int width = Math.Min(text.Width + Scale(20), work.Right - work.Left);
        int height = Math.Min(Math.Max(Scale(22), text.Height + Scale(6)), work.Bottom - work.Top);
        Require(width > 0 && height > 0, "Kein Platz für den Markierungshinweis verfügbar");
        int x = Math.Clamp(entry.Bounds.X, work.Left, work.Right - width);
        // The tag sits Scale(3) above the region, or below it when it would leave the work area.
        // For example, at 96 DPI with bounds Y 10, topY = 10 - 22 - 3 = -15 is above a work top of
        // 0, so the tag moves to Bottom + 3; then both axes are clamped into the work area.
        int topY = entry.Bounds.Y - height - Scale(3), y = topY < work.Top ? entry.Bounds.Bottom + Scale(3) : topY;
        y = Math.Clamp(y, work.Top, work.Bottom - height);
        // Created only once, and later calls only move and reshape it. It is put into _labels
        // before its affinity is set, so DestroyEntry removes it again if that step throws.
        if (entry.Label == 0)
        {
            entry.Label = CreateOverlay(_markerLabel, new ScreenRect(x, y, width, height), colorKey: false);
            _labels.Add(entry.Label, entry);
            SetAndVerifyAffinity(entry.Label, AffinityExcludeFromCapture);
        }
        Require(OverlayNative.SetWindowPos(entry.Label, OverlayNative.HWND_TOPMOST, x, y, width, height,
            OverlayNative.SwpNoActivate), "Der Markierungshinweis konnte nicht verschoben werden");
        // Rounds the tag corners with Scale(8) radii; as with the frame, a region handed to
        // SetWindowRgn is not deleted afterwards.
        var region = OverlayNative.CreateRoundRectRgn(0, 0, width + 1, height + 1, Scale(8), Scale(8));
        try
        {
            Require(region != 0, "Der Markierungshinweis konnte nicht zugeschnitten werden");
            Require(OverlayNative.SetWindowRgn(entry.Label, region, false) != 0,
                "Die Form des Markierungshinweises konnte nicht gesetzt werden");
            region = 0;
        }
        finally { if (region != 0) OverlayNative.DeleteObject(region); }
        Require(OverlayNative.InvalidateRect(entry.Label, 0, true),
            "Der Markierungshinweis konnte nicht gezeichnet werden");
        OverlayNative.UpdateWindow(entry.Label);
    }

    /// <summary>
    /// Handles tag, font, frame and host in that order, hiding each window first and zeroing each
    /// handle, so a partly built entry or a second call only touches what still exists. Dropping
    /// handles from _labels and _markers stops WndProc from painting them specially.
    /// </summary>
    private void DestroyEntry(Entry entry)
    {
        if (entry.Label != 0)
        {
            _labels.Remove(entry.Label);
            OverlayNative.ShowWindow(entry.Label, OverlayNative.Hide);
            OverlayNative.DestroyWindow(entry.Label);
            entry.Label = 0;
        }
        if (entry.Font != 0)
        {
            OverlayNative.DeleteObject(entry.Font);
            entry.Font = 0;
        }
        if (entry.Marker != 0)
        {
            _markers.Remove(entry.Marker);
            OverlayNative.ShowWindow(entry.Marker, OverlayNative.Hide);
            OverlayNative.DestroyWindow(entry.Marker);
            entry.Marker = 0;
        }
        if (entry.Host != 0)
        {
            OverlayNative.ShowWindow(entry.Host, OverlayNative.Hide);
            OverlayNative.DestroyWindow(entry.Host);
            entry.Host = 0;
        }
    }

    /// <summary>
    /// Turns a failed native call into a Win32Exception carrying the thread's last error code and
    /// the given text.
    /// </summary>
    private static void Require(bool success, string message)
    {
        if (!success)
            throw new Win32Exception(Marshal.GetLastWin32Error(), message);
    }
    /// <summary>
    /// Sets per-monitor-v2 awareness for the current thread and restores the prior context on
    /// dispose; a zero previous value means the switch failed, so nothing is restored.
    /// </summary>
    private readonly struct PhysicalPixelScope : IDisposable
    {
        private readonly nint _previous = OverlayNative.SetThreadDpiAwarenessContext(OverlayNative.DpiAwarenessContextPerMonitorAwareV2);
        public PhysicalPixelScope() { }
        public void Dispose()
        {
            if (_previous != 0)
                OverlayNative.SetThreadDpiAwarenessContext(_previous);
        }
    }
    /// <summary>
    /// Calls each subscriber on its own, so one that throws neither stops the others nor replaces
    /// the exception the caller goes on to rethrow.
    /// </summary>
    private void RaiseFault(string message)
    {
        if (Faulted is null) return;
        foreach (var subscriber in Faulted.GetInvocationList().Cast<Action<string>>())
        {
            try { subscriber(message); }
            catch { /* Fehler einzelner Abonnenten werden ignoriert. */ }
        }
    }

    /// <summary>
    /// Windows and timers belong to the creating thread's message queue, so the public methods
    /// check for that thread here, after checking disposal.
    /// </summary>
    private void VerifyAccess()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_threadId != OverlayNative.GetCurrentThreadId())
            throw new InvalidOperationException("OverlayManager muss auf seinem ursprünglichen UI-Thread verwendet werden.");
    }

    /// <summary>
    /// Hides everything through PauseInternal, then marks the instance disposed before releasing,
    /// so messages that arrive while windows are destroyed go straight to the default procedure. A
    /// second call returns without the thread check.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        VerifyAccess();
        PauseInternal();
        _disposed = true;
        ReleaseNativeResources();
        Faulted = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Also used by a failing constructor, so each step first checks whether its resource exists.
    /// Entry windows go before the session registration and the controller, and all windows go
    /// before the class.
    /// </summary>
    private void ReleaseNativeResources()
    {
        if (_controller != 0)
        {
            OverlayNative.KillTimer(_controller, ZOrderTimer);
            OverlayNative.KillTimer(_controller, RevealTimer);
        }
        foreach (var entry in _entries.Values)
            DestroyEntry(entry);
        _entries.Clear();
        if (_sessionRegistered)
        {
            OverlayNative.WTSUnRegisterSessionNotification(_controller);
            _sessionRegistered = false;
        }
        if (_controller != 0)
        {
            OverlayNative.DestroyWindow(_controller);
            _controller = 0;
        }
        if (_classRegistered)
        {
            // The class can be unregistered only after all its windows are destroyed. Windows
            // deletes the class background brush with the class, so _keyBrush is not deleted again.
            if (OverlayNative.UnregisterClass(_className, OverlayNative.GetModuleHandle(null)))
                _keyBrush = 0;
            _classRegistered = false;
        }
        if (_brush != 0)
        {
            OverlayNative.DeleteObject(_brush);
            _brush = 0;
        }
        if (_keyBrush != 0)
        {
            OverlayNative.DeleteObject(_keyBrush);
            _keyBrush = 0;
        }
        if (_labelBrush != 0)
        {
            OverlayNative.DeleteObject(_labelBrush);
            _labelBrush = 0;
        }
        _pickerWindows = [];
        // Keeps the procedure delegate reachable until every window of the class has been
        // destroyed above.
        GC.KeepAlive(_windowProc);
    }
}
