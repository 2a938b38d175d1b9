/*
 * Settings page that loads a shared Preferences object into its controls and writes user edits
 * back into it. Configure must run first, because Refresh returns early until it has a Preferences
 * object. Refresh fills the controls while _ready is false, so the change handlers ignore those
 * updates. After that, each user edit updates Preferences and calls the changed callback.
 * Autostart is kept outside Preferences: it is read and set through StartupService, and failures
 * appear in the single SettingsNotice info bar.
 */
using Mirage.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;

namespace Mirage;

public sealed partial class SettingsView : UserControl
{
    public event Action? BackRequested;
    public event Action? HideToTrayRequested;
    Preferences? _preferences;
    Action? _changed, _preview;
    /// <summary>
    /// _ready stays false while code sets control values; _trayAvailable is kept so
    /// RefreshAutostart can still gate the start-in-tray toggle after Refresh has returned.
    /// </summary>
    bool _ready, _trayAvailable;

    public SettingsView() => InitializeComponent();

    internal void Configure(Preferences preferences, Action changed, Action preview)
    {
        _preferences = preferences;
        _changed = changed;
        _preview = preview;
    }

    internal void Refresh(bool trayAvailable, bool canPreview)
    {
        if (_preferences is null) return;
        // Setting IsOn, SelectedIndex or Value below raises Toggled, SelectionChanged or
        // ValueChanged, and clearing _ready makes those handlers return without writing back or
        // firing _changed.
        _ready = false;
        _trayAvailable = trayAvailable;
        // Indices follow the combo box item order; any other theme value, including null, selects
        // index 0.
        ThemeChoice.SelectedIndex = _preferences.Theme switch
        {
            "Light" => 1,
            "Dark" => 2,
            _ => 0
        };
        BordersToggle.IsOn = _preferences.ShowBorders;
        BrowserExtensionToggle.IsOn = _preferences.BrowserExtensionEnabled;
        StartInTrayToggle.IsOn = _preferences.StartInTray;
        CloseToTrayToggle.IsOn = _preferences.CloseToTray;
        RestoreZonesToggle.IsOn = _preferences.RestoreLastZones;
        PasswordRefreshRateSlider.Value = _preferences.PasswordRefreshRate;
        // Called directly because PasswordRefreshRate_Changed returns early while _ready is false,
        // so it would not update the label during loading.
        UpdateRefreshRateText();
        CloseToTrayToggle.IsEnabled = trayAvailable;
        TrayButton.IsEnabled = trayAvailable;
        PreviewButton.IsEnabled = canPreview;
        RefreshAutostart();
        _ready = true;
    }

    void RefreshAutostart()
    {
        try
        {
            AutostartToggle.IsOn = StartupService.IsEnabled();
            AutostartToggle.IsEnabled = true;
            // The warning appears only when the app's own entry is on but Windows reports the
            // startup item as disabled.
            if (AutostartToggle.IsOn && StartupService.IsDisabledByWindows())
                ShowMessage("Autostart in Windows deaktiviert",
                    "Aktiviere Mirage zusätzlich unter Windows-Einstellungen → Apps → Autostart.",
                    InfoBarSeverity.Warning);
        }
        catch (Exception ex)
        {
            AutostartToggle.IsEnabled = false;
            ShowMessage("Autostart nicht verfügbar", ex.Message, InfoBarSeverity.Error);
        }
        // For example, with the tray unavailable the start-in-tray toggle stays disabled even when
        // autostart is on.
        StartInTrayToggle.IsEnabled = AutostartToggle.IsOn && AutostartToggle.IsEnabled && _trayAvailable;
    }

    void Autostart_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Clearing _ready stops RefreshAutostart's write to AutostartToggle.IsOn from re-entering
        // this handler.
        _ready = false;
        SettingsNotice.IsOpen = false;
        try { StartupService.SetEnabled(AutostartToggle.IsOn); }
        catch (Exception ex) { ShowMessage("Autostart nicht geändert", ex.Message, InfoBarSeverity.Error); }
        // Rereads the real state, so a failed SetEnabled moves the toggle back to what
        // StartupService reports.
        RefreshAutostart();
        _ready = true;
    }

    void Preference_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_ready || _preferences is null) return;
        // This handler is shared by all five toggles, so it copies every toggle whichever one
        // fired and calls _changed once per event.
        _preferences.ShowBorders = BordersToggle.IsOn;
        _preferences.StartInTray = StartInTrayToggle.IsOn;
        _preferences.CloseToTray = CloseToTrayToggle.IsOn;
        _preferences.RestoreLastZones = RestoreZonesToggle.IsOn;
        _preferences.BrowserExtensionEnabled = BrowserExtensionToggle.IsOn;
        _changed?.Invoke();
    }

    void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The stored theme comes from the selected item's Tag, not its visible text.
        if (!_ready || _preferences is null || ThemeChoice.SelectedItem is not ComboBoxItem item ||
            item.Tag is not string theme) return;
        _preferences.Theme = theme;
        _changed?.Invoke();
    }

    void PasswordRefreshRate_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (!_ready || _preferences is null) return;
        // Fractional slider values are rounded and clamped, so 4.6 becomes 5 and 31 becomes 30; a
        // drag from 12.2 to 12.4 rounds to 12 twice and triggers no save.
        var value = Math.Clamp((int)Math.Round(e.NewValue), 5, 30);
        // The label is updated before the equality check, so it follows the slider even when the
        // stored value does not change.
        UpdateRefreshRateText();
        if (_preferences.PasswordRefreshRate == value) return;
        _preferences.PasswordRefreshRate = value;
        _changed?.Invoke();
    }

    void UpdateRefreshRateText() =>
        PasswordRefreshRateText.Text = $"{Math.Round(PasswordRefreshRateSlider.Value):0}× / Sekunde";

    /// <summary>
    /// All messages share one info bar, so a newer message replaces the one already shown.
    /// </summary>
    internal void ShowMessage(string title, string message, InfoBarSeverity severity)
    {
        SettingsNotice.Title = title;
        SettingsNotice.Message = message;
        SettingsNotice.Severity = severity;
        SettingsNotice.IsOpen = true;
    }

    internal void UpdatePasswordStatus(string status) => PasswordStatus.Text = status;
    internal void UpdateBrowserStatus(string status) => BrowserExtensionStatus.Text = status;

    async void BrowserExtensionSetup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Mirage im Browser",
            PrimaryButtonText = "Verbinden & Ordner öffnen",
            CloseButtonText = "Schließen",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 450,
                Text = "1. Verbinde Mirage über den Button unten. Der Erweiterungsordner öffnet sich.\n\n" +
                       "2. Öffne chrome://extensions oder edge://extensions und aktiviere den Entwicklermodus.\n\n" +
                       "3. Wähle „Entpackte Erweiterung laden“ und den geöffneten Ordner BrowserExtension.\n\n" +
                       "4. Öffne eine Webseite, klicke auf das Mirage-Symbol und dann auf „Element auswählen“. " +
                       "Esc bricht die Auswahl ab.\n\nDie Erweiterung bekommt Zugriff nur auf Seiten, auf denen du " +
                       "sie bewusst benutzt. Für die portable Ausgabe nach einem Ordnerwechsel erneut verbinden."
            }
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            try
            {
                // If registration throws, the folder is not opened and the error appears in the
                // info bar.
                BrowserExtensionRegistration.Register();
                // UseShellExecute lets the shell open the folder path in the file explorer instead
                // of trying to start it as a program.
                Process.Start(new ProcessStartInfo(BrowserExtensionRegistration.ExtensionFolder)
                {
                    UseShellExecute = true
                });
                ShowMessage("Verbindung vorbereitet",
                    "Lade jetzt den geöffneten Ordner über „Entpackte Erweiterung laden“ in Chrome oder Edge.",
                    InfoBarSeverity.Success);
            }
            catch (Exception ex) { ShowMessage("Einrichtung nicht möglich", ex.Message, InfoBarSeverity.Error); }
        }
    }

    /// <summary>
    /// Each of these three handlers only forwards to subscribers or the preview callback, and does
    /// nothing if there are none.
    /// </summary>
    void Back_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke();
    void Preview_Click(object sender, RoutedEventArgs e) => _preview?.Invoke();
    void Tray_Click(object sender, RoutedEventArgs e) => HideToTrayRequested?.Invoke();
}
