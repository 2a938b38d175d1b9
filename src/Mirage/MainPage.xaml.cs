/*
 * Runs the main screen for covering parts of the display with overlays, and coordinates the
 * overlay manager with the password-field, browser and window-exclusion services. The overlay
 * manager and window-exclusion service are created lazily by the Engine and WindowExclusions
 * properties. The password and browser services are created in ConfigurePasswordProtection once
 * InitializeSession has set _ready. The single _paused flag is the shared state pushed into every
 * service. After each change, UpdateState recomputes the buttons, labels, tray state and map from
 * it, and SaveSession persists zones and pause. _stateGeneration lets deferred work detect that
 * ClearAreas ran after it was scheduled, so it can drop its result.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Mirage.Core;
using Mirage.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Mirage;

public sealed partial class MainPage : Page, IDisposable
{
    /// <summary>
    /// Stays null until Engine is first read, and Dispose sets it back to null; callers that use ?.
    /// therefore do nothing while no zone has ever been added.
    /// </summary>
    private OverlayManager? _overlays;
    private readonly Preferences _preferences = ((App)Application.Current).Preferences;
    private PasswordProtectionService? _passwordProtection;
    private BrowserProtectionService? _browserProtection;
    private WindowExclusionService? _windowExclusions;
    /// <summary>
    /// Set while the window dialog is open, so a second click cannot open another; UpdateState also
    /// uses it to keep the exclude button disabled.
    /// </summary>
    private bool _choosingWindow;
    private bool _paused;
    private RegionPicker? _picker;
    private IReadOnlyList<DisplayInfo> _displays = Array.Empty<DisplayInfo>();
    /// <summary>
    /// Counter for the default names of dragged regions; after a restore it continues after the
    /// restored zones, so three restored zones make the next one number 4.
    /// </summary>
    private int _nextRegion = 1;
    /// <summary>
    /// False until InitializeSession finishes; ApplyPreferences, ConfigurePasswordProtection and
    /// SaveSession return early while it is false.
    /// </summary>
    private bool _ready;
    private bool _disposed;
    /// <summary>
    /// True only during the restore loop, so SaveSession cannot overwrite the saved session while
    /// it is still being read back.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// Incremented by ClearAreas. Deferred work captures the value and drops its result if it has
    /// changed, for example a fault callback queued before an emergency clear.
    /// </summary>
    private int _stateGeneration;

    /// <summary>
    /// False both when the browser service has not been created and when it has no connections.
    /// </summary>
    private bool HasBrowserConnection => _browserProtection?.HasConnections == true;
    public bool StartupRequiresAttention { get; private set; }
    private MainWindow Window => ((App)Application.Current).MainWindow;
    public ObservableCollection<ZoneItem> Zones { get; } = new();

    public MainPage()
    {
        InitializeComponent();

        SettingsPanel.Configure(_preferences, ApplyPreferences, RevealAreas);
        SettingsPanel.BackRequested += () =>
        {
            SettingsPanel.Visibility = Visibility.Collapsed;
            PageRoot.Visibility = Visibility.Visible;
        };
        SettingsPanel.HideToTrayRequested += () => Window.HideToTray();

        // The map is built in code rather than bound, so it is redrawn on load and on theme
        // change; before layout DrawMap returns early because the canvas has no width.
        Loaded += (_, _) => DrawMap();
        ActualThemeChanged += (_, _) => DrawMap();
    }

    internal void InitializeSession()
    {
        if (_ready) return;
        _restoring = true;
        // A saved pause is only honoured when zone restore is enabled; otherwise a fresh start is
        // never paused.
        _paused = _preferences.RestoreLastZones && _preferences.LastSessionPaused;
        ApplyTheme(_preferences.Theme);
        RefreshDisplays();
        if (_preferences.RestoreLastZones)
        {
            // Resolve matches the saved zones against the displays now attached; its SkippedCount
            // adds to the missing total reported below.
            var plan = SessionState.Resolve(_preferences, _displays);
            var failedZones = 0;
            foreach (var savedZone in plan.Zones)
            {
                try
                {
                    // Each saved zone is added to the manager in paused state when the last
                    // session ended paused; a throwing Add is only counted, and the loop continues
                    // with the next zone.
                    if (_preferences.LastSessionPaused) Engine.Pause();
                    var id = Engine.Add(savedZone.Bounds);
                    Zones.Add(new ZoneItem(id, savedZone.Name, savedZone.Bounds, savedZone.IsMonitor));
                }
                catch
                {
                    failedZones++;
                }
            }
            // For example, one skipped and two failed zones give a missing count of 3 in the
            // warning.
            _nextRegion = Zones.Count + 1;
            var missingZones = plan.SkippedCount + failedZones;
            if (missingZones > 0)
            {
                StartupRequiresAttention = true;
                ShowNotice("Auswahl bitte prüfen", $"{missingZones} gespeicherte Bereiche konnten nicht wiederhergestellt werden. Prüfe die angeschlossenen Bildschirme und wähle fehlende Bereiche erneut aus.", InfoBarSeverity.Warning);
            }
            else if (Zones.Count > 0 && _preferences.LastSessionPaused)
            {
                ShowNotice("Pausierte Auswahl wiederhergestellt", "Mit „Fortsetzen“ aktivierst du die Overlays wieder.", InfoBarSeverity.Warning);
            }
        }
        _restoring = false;
        // With no zone restored and password auto-cover off, a restored pause has nothing to apply
        // to, so it is dropped.
        if (Zones.Count == 0 && !_preferences.AutoCoverPasswords)
        {
            _paused = false;
            _overlays?.Clear();
        }
        // Must be set before ConfigurePasswordProtection and UpdateState below, because
        // ConfigurePasswordProtection returns without doing anything while _ready is false.
        _ready = true;
        if (!Window.EmergencyHotkeyAvailable) ShortcutLabel.Text = "Sofort ausschalten · „Alle entfernen“";
        ConfigurePasswordProtection();
        UpdateState();
    }

    /// <summary>
    /// Creates the manager on first use and copies the border preference and the current pause into
    /// it, so a manager created late matches the page.
    /// </summary>
    private OverlayManager Engine
    {
        get
        {
            if (_overlays is not null) return _overlays;
            _overlays = new OverlayManager(null);
            _overlays.SetBordersVisible(_preferences.ShowBorders);
            if (_paused) _overlays.Pause();
            // The fault handler queues its work onto this page's dispatcher. The generation is
            // captured when the fault is raised, so work queued before a ClearAreas is discarded.
            // If the manager reports itself paused after the fault, the page adopts that pause and
            // pushes it to the services.
            _overlays.Faulted += message =>
            {
                var generation = _stateGeneration;
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (_disposed || generation != _stateGeneration) return;
                    if (_overlays?.IsPaused == true) _paused = true;
                    _windowExclusions?.SetPaused(_paused);
                    ConfigurePasswordProtection();
                    ShowNotice(_overlays?.IsPaused == true ? "Overlay pausiert" : "Overlay prüfen", message, InfoBarSeverity.Error);
                    RefreshDisplays();
                    UpdateState();
                    SaveSession(false);
                    Window.ShowForAttention();
                });
            };
            return _overlays;
        }
    }

    /// <summary>
    /// Lazily creates the exclusion service and binds its window list to the panel. It also syncs
    /// the service with the current pause, because Pause_Click and the other pause paths only reach
    /// it once it exists.
    /// </summary>
    private WindowExclusionService WindowExclusions
    {
        get
        {
            if (_windowExclusions is not null) return _windowExclusions;
            _windowExclusions = new WindowExclusionService();
            ExcludedWindowsList.ItemsSource = _windowExclusions.Windows;
            _windowExclusions.Changed += () =>
            {
                if (_disposed) return;
                UpdateState();
            };
            _windowExclusions.Faulted += message =>
            {
                if (_disposed) return;
                ShowNotice("Fenstermodus prüfen", message, InfoBarSeverity.Warning);
                Window.ShowForAttention();
            };
            _windowExclusions.SetPaused(_paused);
            return _windowExclusions;
        }
    }

    /// <summary>
    /// Ignored while disposed, paused or while a dialog is already open.
    /// </summary>
    private async void ExcludeWindow_Click(object sender, RoutedEventArgs e)
    {
        if (_disposed || _choosingWindow || _paused) return;
        _choosingWindow = true;
        ExcludeWindowButton.IsEnabled = false;
        var generation = _stateGeneration;
        try
        {
            var service = WindowExclusions;
            var target = await WindowExclusionDialog.ShowAsync(XamlRoot, service);
            // The dialog is awaited, so disposal, a pause or a clear may have happened meanwhile;
            // any of these drops the chosen window.
            if (target is null || _disposed || _paused || generation != _stateGeneration) return;
            await service.AddAsync(target, true, true);
        }
        catch (Exception ex)
        {
            if (!_disposed)
            {
                ShowNotice("Fenster nicht ausgeblendet", ex.Message, InfoBarSeverity.Warning);
            }
        }
        finally
        {
            // Clearing the flag and calling UpdateState re-enables the exclude button, unless the
            // page is now paused.
            _choosingWindow = false;
            if (!_disposed) UpdateState();
        }
    }

    private void RestoreWindow_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the list item; nothing happens if the exclusion service was
        // never created.
        if (sender is not Button { Tag: ExcludedWindowItem target } || _windowExclusions is null) return;
        _windowExclusions.Remove(target);
    }

    /// <summary>
    /// Only one picker may exist at a time. Password coverage is suspended and the main window
    /// hidden while the user drags. The picker's window handle is handed to the overlay manager as
    /// soon as the picker creates it.
    /// </summary>
    private async void SelectRegion_Click(object sender, RoutedEventArgs e)
    {
        if (_picker is not null) return;
        SelectRegionButton.IsEnabled = false;
        MonitorButton.IsEnabled = false;
        var selected = false;
        _passwordProtection?.Suspend();
        var engine = Engine;
        RegionPicker? picker = null;
        // A named local function so it can be subscribed to WindowCreated; it captures the engine
        // read above.
        void AllowPickerCapture(nint handle) => engine.SetPickerWindows(new[] { handle });
        try
        {
            picker = new RegionPicker();
            _picker = picker;
            picker.WindowCreated += AllowPickerCapture;
            Window.AppWindow.Hide();
            var result = await picker.PickAsync();
            // A null result means the pick was cancelled; selected records success so that only
            // then is the main window activated again.
            if (!_disposed && result is { } bounds)
            {
                selected = true;
                AddZone(bounds, $"Bereich {_nextRegion++}", false);
            }
        }
        catch (Exception ex)
        {
            if (!_disposed) ShowNotice("Auswahl nicht möglich", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            // Runs on success, cancel and error alike. It disposes the picker and empties the
            // manager's picker-window list. With _picker now null, ConfigurePasswordProtection no
            // longer holds password and browser coverage suspended.
            picker?.Dispose();
            _picker = null;
            if (!_disposed)
            {
                try { _overlays?.SetPickerWindows(Array.Empty<nint>()); }
                catch (Exception ex) { ShowNotice("Overlay prüfen", ex.Message, InfoBarSeverity.Error); }
                Window.AppWindow.Show(activateWindow: false);
                if (selected) Window.Activate();
                SelectRegionButton.IsEnabled = true;
                MonitorButton.IsEnabled = true;
                ConfigurePasswordProtection();
                UpdateState();
            }
        }
    }

    /// <summary>
    /// The flyout is rebuilt on every opening from a fresh display list, so newly attached screens
    /// appear.
    /// </summary>
    private void MonitorFlyout_Opening(object? sender, object e)
    {
        RefreshDisplays();
        MonitorFlyout.Items.Clear();
        foreach (var display in _displays)
        {
            var item = new MenuFlyoutItem
            {
                Text = $"{display.Name} · " + $"{display.Bounds.Width} × {display.Bounds.Height}{(display.IsPrimary ? " · Hauptbildschirm" : "")}",
                Icon = new FontIcon { Glyph = "\uE7F4" }
            };
            // Each item's handler captures its own display, because a foreach variable is fresh in
            // each iteration.
            item.Click += (_, _) => AddZone(display.Bounds, display.Name, true);
            MonitorFlyout.Items.Add(item);
        }
    }

    private void AddZone(ScreenRect bounds, string name, bool isMonitor)
    {
        // Bounds must match exactly; a duplicate flashes the existing coverage instead of adding a
        // second overlay.
        if (Zones.Any(zone => zone.Bounds == bounds))
        {
            Reveal_Click(this, new RoutedEventArgs());
            return;
        }
        try
        {
            // Reasserts the page's pause on the manager before adding, so a new zone does not show
            // while the page is paused.
            if (_paused) Engine.Pause();
            var id = Engine.Add(bounds);
            Zones.Add(new ZoneItem(id, name, bounds, isMonitor));
            ShowNotice("In deiner Aufnahme-App testen", "Aktive Overlays schwärzen unterstützte Bildschirmaufnahmen. Direkte Fenster- oder Spielaufnahmen können den Bereich weiterhin zeigen.", InfoBarSeverity.Informational);
        }
        catch (Exception ex)
        {
            ShowNotice("Overlay nicht aktiviert", ex.Message, InfoBarSeverity.Error);
        }
        // Runs after a failed add too, so the UI refreshes and the captured session reflects the
        // unchanged list.
        UpdateState();
        SaveSession(true);
    }

    private void RemoveZone_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id }) return;
        // Removing from the manager and from the list are independent; a manager error still
        // removes the row.
        try { _overlays?.Remove(id); }
        catch (Exception ex) { ShowNotice("Bereich prüfen", ex.Message, InfoBarSeverity.Error); }
        var zone = Zones.FirstOrDefault(z => z.Id == id);
        if (zone is not null) Zones.Remove(zone);
        if (Zones.Count == 0)
        {
            // With no zone left, any open notice about the zones is closed.
            Notice.IsOpen = false;
            if (!_preferences.AutoCoverPasswords && _windowExclusions?.HasWindows != true)
            {
                // The overlays and the services drop the pause too, so a zone or window added next
                // is covered. The manager holds no zone now, and Clear also ends its pause.
                _paused = false;
                _overlays?.Clear();
                _windowExclusions?.SetPaused(false);
                ConfigurePasswordProtection();
            }
        }
        UpdateState();
        SaveSession(true);
    }

    /// <summary>
    /// Turns off both automatic features in the preferences, empties the browser and window
    /// services, and unpauses everything. It then ends with ClearAreas(true), which persists the
    /// empty selection.
    /// </summary>
    public void EmergencyClear()
    {
        _preferences.AutoCoverPasswords = false;
        _preferences.BrowserExtensionEnabled = false;
        _browserProtection?.Clear();
        _windowExclusions?.Clear();
        _paused = false;
        _windowExclusions?.SetPaused(false);
        ConfigurePasswordProtection();
        ClearAreas(true);
    }

    private void ClearAreas(bool persistSelection, bool preservePause = false)
    {
        // Bumped first, so that fault callbacks already queued see a new generation and do
        // nothing.
        _stateGeneration++;
        _picker?.Dispose();
        _overlays?.Clear();
        // OnDisplaysChanged passes preservePause so a paused session stays paused after its zones
        // are dropped.
        if (!preservePause) _paused = false;
        Zones.Clear();
        Notice.IsOpen = false;
        UpdateState();
        SaveSession(persistSelection);
    }
    private void Clear_Click(object sender, RoutedEventArgs e) => EmergencyClear();

    /// <summary>
    /// Flashes the coverage of every component that exists. The hint to switch to the browser
    /// appears only when password or browser coverage is active and not paused. It goes into the
    /// settings panel, and into the main notice when settings are hidden.
    /// </summary>
    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _overlays?.RevealAll();
            _passwordProtection?.Reveal();
            _browserProtection?.Reveal();
            if ((_preferences.AutoCoverPasswords || HasBrowserConnection) && !_paused)
            {
                const string message = "Wechsle innerhalb von acht Sekunden zu Chrome oder Edge. Abgedeckte Browser-Bereiche blinken zweimal auf.";
                SettingsPanel.ShowMessage("Zum Browser wechseln", message, InfoBarSeverity.Informational);
                if (SettingsPanel.Visibility != Visibility.Visible)
                    ShowNotice("Zum Browser wechseln", message, InfoBarSeverity.Informational);
            }
        }
        catch (Exception ex) { ShowNotice("Markierung nicht verfügbar", ex.Message, InfoBarSeverity.Error); }
    }

    public void RevealAreas()
    {
        Reveal_Click(this, new RoutedEventArgs());
    }

    public void TogglePause()
    {
        Pause_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Does nothing when there is neither coverage nor an excluded window. The manager is switched
    /// before the flag flips, so a throwing Pause or Resume skips the flip. The catch then forces
    /// the page paused: for example, a failed Resume leaves the page paused and consistent with an
    /// overlay that did not come back.
    /// </summary>
    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var hasProtection = Zones.Count > 0
                || _preferences.AutoCoverPasswords
                || HasBrowserConnection;
            if (!hasProtection && _windowExclusions?.HasWindows != true) return;
            if (_paused) _overlays?.Resume();
            else _overlays?.Pause();
            _paused = !_paused;
            _windowExclusions?.SetPaused(_paused);
            ConfigurePasswordProtection();
            if (_paused)
                ShowNotice("Pause angefordert", "Die Bereiche bleiben gespeichert. Den Zustand ausgewählter Fenster siehst du in der Liste. Mit „Fortsetzen“ aktivierst du deine Auswahl erneut.", InfoBarSeverity.Warning);
            else Notice.IsOpen = false;
        }
        catch (Exception ex)
        {
            _paused = true;
            _windowExclusions?.SetPaused(true);
            ConfigurePasswordProtection();
            ShowNotice("Overlay nicht aktiviert", ex.Message, InfoBarSeverity.Error);
        }
        UpdateState();
        // The pause is stored only when there are zones or auto-cover, because that is when
        // restoring it means anything.
        SaveSession(Zones.Count > 0 || _preferences.AutoCoverPasswords);
    }

    private void ApplyPreferences()
    {
        // Called by the settings panel on every preference change; ignored until the session is
        // initialized.
        if (!_ready) return;
        try { _overlays?.SetBordersVisible(_preferences.ShowBorders); }
        catch (Exception ex) { ShowNotice("Rahmen nicht verfügbar", ex.Message, InfoBarSeverity.Error); }
        ApplyTheme(_preferences.Theme);
        ConfigurePasswordProtection();
        UpdateState();
        SaveSession(false);
    }

    private void PasswordToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // UpdatePasswordState sets IsOn from the preference, so this check stops that programmatic
        // change from being handled as a user toggle.
        if (!_ready || _disposed || PasswordToggle.IsOn == _preferences.AutoCoverPasswords) return;
        _preferences.AutoCoverPasswords = PasswordToggle.IsOn;
        ConfigurePasswordProtection();
        UpdateState();
        SaveSession(false);
    }

    private void ConfigurePasswordProtection()
    {
        if (!_ready || _disposed) return;
        // Browser coverage is configured first, on every call, whether or not password coverage is
        // on.
        ConfigureBrowserProtection();
        try
        {
            // The password service is created only once auto-cover is turned on, and afterwards
            // kept and reconfigured with the current flag.
            if (_passwordProtection is null && _preferences.AutoCoverPasswords)
            {
                _passwordProtection = new PasswordProtectionService();
                _passwordProtection.Changed += UpdatePasswordState;
                _passwordProtection.Faulted += message =>
                {
                    if (_disposed) return;
                    // If the service reports itself suspended after a fault, the whole page
                    // pauses. The nested ConfigurePasswordProtection call then pushes that pause
                    // back into both services.
                    if (_passwordProtection?.IsSuspended == true)
                    {
                        _paused = true;
                        _overlays?.Pause();
                        _windowExclusions?.SetPaused(true);
                        ConfigurePasswordProtection();
                        ShowNotice("Overlays pausiert", message, InfoBarSeverity.Warning);
                        UpdateState();
                        SaveSession(false);
                        Window.ShowForAttention();
                    }
                    SettingsPanel.ShowMessage("Passwortfelder prüfen", message, InfoBarSeverity.Warning);
                };
            }
            _passwordProtection?.Configure(_preferences.AutoCoverPasswords, _paused, _preferences.ShowBorders, _preferences.PasswordRefreshRate);
            // While the picker is open, Configure may have resumed the service, so it is suspended
            // again.
            if (_picker is not null) _passwordProtection?.Suspend();
            UpdatePasswordState();
        }
        catch (Exception ex)
        {
            SettingsPanel.ShowMessage("Passwortfelder nicht verfügbar", ex.Message, InfoBarSeverity.Error);
        }
    }

    private void UpdatePasswordState()
    {
        if (_disposed) return;
        var status = _passwordProtection?.StatusText ?? "Ausgeschaltet";
        SettingsPanel.UpdatePasswordStatus(status);
        PasswordToggle.IsOn = _preferences.AutoCoverPasswords;
        PasswordSummary.Text = status;
        // The tray count sums zones, active password and browser covers, and excluded windows; for
        // example 2 + 1 + 0 + 1 gives 4.
        var activeCount = Zones.Count + (_passwordProtection?.ActiveCount ?? 0) + (_browserProtection?.ActiveCount ?? 0) + (_windowExclusions?.Windows.Count ?? 0);
        Window.UpdateTrayState(activeCount, _paused, _preferences.AutoCoverPasswords || HasBrowserConnection, _windowExclusions?.HasWindows == true);
    }

    private void ConfigureBrowserProtection()
    {
        try
        {
            if (_browserProtection is null)
            {
                // Created on the first configuration even when the extension is off; the enabled
                // flag is passed to Configure below.
                _browserProtection = new BrowserProtectionService();
                _browserProtection.Changed += () =>
                {
                    if (_disposed) return;
                    SettingsPanel.UpdateBrowserStatus(_browserProtection.StatusText);
                    UpdateState();
                };
                _browserProtection.Faulted += message =>
                {
                    if (_disposed) return;
                    // A browser fault turns the extension off in the preferences and stores that,
                    // so it stays off after restart.
                    _preferences.BrowserExtensionEnabled = false;
                    _browserProtection.Configure(false, _paused, _preferences.ShowBorders, _preferences.PasswordRefreshRate);
                    SettingsPanel.ShowMessage("Browser-Abdeckung prüfen", message, InfoBarSeverity.Warning);
                    SaveSession(false);
                };
            }
            _browserProtection.Configure(
                _preferences.BrowserExtensionEnabled,
                _paused || _picker is not null,
                _preferences.ShowBorders,
                _preferences.PasswordRefreshRate);
        }
        catch (Exception ex)
        {
            SettingsPanel.ShowMessage("Browser-Erweiterung nicht verfügbar", ex.Message, InfoBarSeverity.Warning);
        }
    }

    public void OpenSettings()
    {
        // The second argument tells the panel whether revealing is currently possible, using the
        // same rule as the Reveal button.
        SettingsPanel.Refresh(Window.TrayAvailable, (Zones.Count > 0 || _preferences.AutoCoverPasswords || HasBrowserConnection) && !_paused);
        PageRoot.Visibility = Visibility.Collapsed;
        SettingsPanel.Visibility = Visibility.Visible;
    }
    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();
    private void HideToTray_Click(object sender, RoutedEventArgs e) => Window.HideToTray();

    public void SetTrayAvailable(bool available)
    {
        HideToTrayButton.IsEnabled = available;
        if (SettingsPanel.Visibility == Visibility.Visible)
            SettingsPanel.Refresh(available, (Zones.Count > 0 || _preferences.AutoCoverPasswords || HasBrowserConnection) && !_paused);
    }

    private void ApplyTheme(string theme)
    {
        // Theme names that do not parse, including an empty string, fall back to the default
        // theme; the theme is applied to the whole window content.
        var elementTheme = Enum.TryParse(theme, out ElementTheme parsed) ? parsed : ElementTheme.Default;
        if (Window.Content is FrameworkElement root) root.RequestedTheme = elementTheme;
        DrawMap();
    }

    internal void SaveSession(bool capture = false)
    {
        // Ignored before initialization, during a restore and after disposal, so early callers
        // cannot write a half-built session.
        if (!_ready || _restoring || _disposed) return;
        // Capture replaces the stored zone list. Without it, only the pause flag is updated, and
        // only when there is something that could be paused. Both paths then write the preferences
        // to disk.
        if (capture)
            SessionState.Capture(_preferences, Zones, _displays, _paused && (Zones.Count > 0 || _preferences.AutoCoverPasswords));
        else if (Zones.Count > 0 || _preferences.AutoCoverPasswords)
            _preferences.LastSessionPaused = _paused;
        // A failed write is reported in both places, because either the main page or the settings
        // panel may be on screen.
        if (!_preferences.Save())
        {
            ShowNotice("Einstellungen gelten für diese Sitzung", "Mirage konnte deine Einstellungen nicht auf dem Datenträger speichern.", InfoBarSeverity.Warning);
            SettingsPanel.ShowMessage("Speichern nicht möglich", "Mirage konnte deine Einstellungen nicht auf dem Datenträger speichern.", InfoBarSeverity.Warning);
        }
    }

    private void RefreshDisplays()
    {
        // On failure the previous display list is kept, so the map and the zone logic still have
        // data.
        try { _displays = DisplayService.GetDisplays(); }
        catch (Exception ex) { ShowNotice("Bildschirme nicht verfügbar", ex.Message, InfoBarSeverity.Error); }
        DisplayCount.Text = $"{_displays.Count} {(_displays.Count == 1 ? "Bildschirm" : "Bildschirme")}";
        DrawMap();
    }

    /// <summary>
    /// Zones are tied to screen coordinates, so a layout change drops them while keeping the pause.
    /// persistSelection is false, so the saved zone list is not replaced by the now empty one.
    /// </summary>
    public void OnDisplaysChanged()
    {
        if (_disposed) return;
        // Password coverage is suspended while the layout changes; the ConfigurePasswordProtection
        // call at the end pushes the current settings again.
        _passwordProtection?.Suspend();
        if (Zones.Count > 0)
        {
            ClearAreas(false, true);
            ShowNotice(
                "Bildschirme geändert",
                "Die bisherigen Bereiche wurden entfernt. Bitte wähle sie passend zur neuen Bildschirm-Anordnung erneut aus.",
                InfoBarSeverity.Warning);
            Window.ShowForAttention();
        }
        RefreshDisplays();
        ConfigurePasswordProtection();
    }

    private void UpdateState()
    {
        // A pause with nothing left to pause is dropped here, so the Pause button never stays
        // stuck on Resume.
        if (_paused && Zones.Count == 0 && !_preferences.AutoCoverPasswords && !HasBrowserConnection
            && _windowExclusions?.HasWindows != true)
        {
            _paused = false;
            _overlays?.Clear();
            _windowExclusions?.SetPaused(false);
        }
        var hasZones = Zones.Count > 0;
        var paused = _paused;
        var windowExclusionsActive = _windowExclusions?.HasWindows == true;
        var windowExclusionCount = _windowExclusions?.ActiveCount ?? 0;
        var hasActiveCoverage = hasZones || _preferences.AutoCoverPasswords || HasBrowserConnection;
        var canToggleCoverage = hasActiveCoverage || windowExclusionsActive;
        // The status text checks cases in order: window mode, then pause, zone count, password
        // auto-cover, browser status, and finally idle.
        StatusLabel.Text = windowExclusionsActive
            ? $"Fenstermodus · {windowExclusionCount} aktiv{(paused ? " · Pause angefordert" : "")}"
            : paused && canToggleCoverage ? "Overlays pausiert" : hasZones ? $"{Zones.Count} {(Zones.Count == 1 ? "Overlay aktiv" : "Overlays aktiv")}" :
            _preferences.AutoCoverPasswords ? "Passwortfelder automatisch" : HasBrowserConnection ? _browserProtection!.StatusText : "Bereit, wenn du es bist";
        // The dot is active for unpaused zones, or for any active excluded window or browser cover
        // regardless of pause.
        StatusDot.Style = (Style)Resources[hasZones && !paused || windowExclusionCount > 0 || _browserProtection?.ActiveCount > 0 ? "ActiveStatusStyle" : "IdleStatusStyle"];
        ExcludedWindowsPanel.Visibility = windowExclusionsActive ? Visibility.Visible : Visibility.Collapsed;
        ExcludeWindowButton.IsEnabled = !_choosingWindow && !paused;
        MapCaption.Text = !hasZones ? "Noch kein Bereich ausgewählt" : paused ? "Aktuell keine Schwärzung" : "Ausgewählte Flächen · in unterstützten Aufnahmen schwarz";
        ZonesHeading.Text = hasZones ? $"Deine Bereiche · {Zones.Count}" : "Deine Bereiche";
        EmptyState.Visibility = hasZones ? Visibility.Collapsed : Visibility.Visible;
        ClearButton.Visibility = canToggleCoverage ? Visibility.Visible : Visibility.Collapsed;
        RevealButton.IsEnabled = hasActiveCoverage && !paused;
        PauseButton.IsEnabled = canToggleCoverage;
        PauseButton.Label = paused ? "Fortsetzen" : "Pausieren";
        PauseButton.Icon = new SymbolIcon(paused ? Symbol.Play : Symbol.Pause);
        UpdatePasswordState();
        if (SettingsPanel.Visibility == Visibility.Visible)
            SettingsPanel.Refresh(Window.TrayAvailable, hasActiveCoverage && !paused);
        DrawMap();
    }

    private void MonitorMap_SizeChanged(object sender, SizeChangedEventArgs e) => DrawMap();

    /// <summary>
    /// Scales the bounding box of all displays into the canvas, leaving 32 px horizontal margin and
    /// 122 of 150 px vertically. For example, two 1920×1080 screens side by side on a 600 px canvas
    /// give scale min(568/3840, 122/1080) = 0.113. That yields a drawing about 434×122 px, centred
    /// at offsets 83 and 14.
    /// </summary>
    private void DrawMap()
    {
        if (MonitorMap is null || _displays.Count == 0 || MonitorMap.ActualWidth <= 0) return;
        MonitorMap.Children.Clear();
        // Displays left of or above the primary have negative coordinates; subtracting the minimum
        // shifts the origin to the top-left screen.
        double minX = _displays.Min(static d => d.Bounds.X);
        double minY = _displays.Min(static d => d.Bounds.Y);
        var width = _displays.Max(static d => d.Bounds.Right) - minX;
        var height = _displays.Max(static d => d.Bounds.Bottom) - minY;
        var scale = Math.Min((MonitorMap.ActualWidth - 32) / width, 122 / height);
        var offsetX = (MonitorMap.ActualWidth - width * scale) / 2;
        var offsetY = (150 - height * scale) / 2;
        foreach (var display in _displays)
        {
            var left = offsetX + (display.Bounds.X - minX) * scale;
            var top = offsetY + (display.Bounds.Y - minY) * scale;
            // Each frame is inset 2 px on every side so neighbouring screens show a gap; the size
            // never drops below 4 px.
            var frame = new Border
            {
                Width = Math.Max(4, display.Bounds.Width * scale - 4),
                Height = Math.Max(4, display.Bounds.Height * scale - 4),
                Style = (Style)Resources["MonitorFrameStyle"],
                Child = new TextBlock { Text = display.Name, Style = (Style)Resources["MonitorLabelStyle"] }
            };
            Canvas.SetLeft(frame, left + 2);
            Canvas.SetTop(frame, top + 2);
            MonitorMap.Children.Add(frame);
        }
        // Zones are drawn after the frames so they sit on top, with lower opacity while paused.
        foreach (var zone in Zones)
        {
            var region = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = Math.Max(3, zone.Bounds.Width * scale - 4),
                Height = Math.Max(3, zone.Bounds.Height * scale - 4),
                RadiusX = 3,
                RadiusY = 3,
                Style = (Style)Resources["RegionPreviewStyle"],
                Opacity = _paused ? .12 : .30
            };
            Canvas.SetLeft(region, offsetX + (zone.Bounds.X - minX) * scale + 2);
            Canvas.SetTop(region, offsetY + (zone.Bounds.Y - minY) * scale + 2);
            MonitorMap.Children.Add(region);
        }
    }

    private void ShowNotice(string title, string text, InfoBarSeverity severity)
    {
        // There is one shared notice, so each call overwrites the previous title, text and
        // severity.
        Notice.Title = title;
        Notice.Message = text;
        Notice.Severity = severity;
        Notice.IsOpen = true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Saved before _disposed is set, because SaveSession returns early once the page is
        // disposed. Each service is then disposed and set to null, so later ?. calls do nothing.
        SaveSession(false);
        _disposed = true;
        _picker?.Dispose();
        _windowExclusions?.Dispose();
        _windowExclusions = null;
        _passwordProtection?.Dispose();
        _passwordProtection = null;
        _browserProtection?.Dispose();
        _browserProtection = null;
        _overlays?.Dispose();
        _overlays = null;
    }
}
