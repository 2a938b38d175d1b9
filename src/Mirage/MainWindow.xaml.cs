using System.Text.Json;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

using Mirage.Core;
using Mirage.Services;

using Windows.UI;
using Windows.UI.ViewManagement;

using WinRT.Interop;

using Colors = Microsoft.UI.Colors;

namespace Mirage;

/// <summary>
/// Hosts navigation and session-wide commands for the WinUI client.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Gets the DPI of a window.
    /// </summary>
    /// <param name="hwnd">Window handle whose DPI should be queried.</param>
    /// <returns>Window DPI in pixels per inch.</returns>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    Preferences Preferences => ((App)Application.Current).Preferences;

    WindowCommands? _commands;

    TrayIcon? _tray;
    bool _exiting;
    bool _endingSession;
    bool _closed;

    /// <summary>Gets whether the notification-area icon is currently usable.</summary>
    public bool TrayAvailable => _tray?.IsAvailable == true;
    /// <summary>Gets whether Mirage opened on its Settings page for startup verification.</summary>
    public bool StartupRequiresAttention => Page?.StartupRequiresAttention == true;
    /// <summary>Gets whether the app-scoped emergency shortcut was registered.</summary>
    public bool EmergencyHotkeyAvailable => _commands?.HotkeyAvailable == true;
    /// <summary>
    /// Null until navigation completes, or if the frame holds another page, hence the
    /// null-conditional calls throughout.
    /// </summary>
    MainPage Page => RootFrame.Content as MainPage;

    public MainWindow()
    {
        InitializeComponent();

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Mirage.ico");
        AppWindow.SetIcon(iconPath);
        AppWindow.SetTaskbarIcon(iconPath);

        // One effective 800x800 window regardless of monitor arrangement, whole monitor only when smaller.
        DisplayArea display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        var work = display.WorkArea;
        // GetDpiForWindow returns 96 at 100% scaling. At 144 DPI, scale is 1.5 and 800 becomes
        // 1200 px. On a 1080 px high work area, the height becomes min(1200, 1040) = 1040,
        // centered at Y + 20.
        double scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96d;
        int width = Math.Min((int)(800 * scale), work.Width - 40), height = Math.Min((int)(800 * scale), work.Height - 40);
        AppWindow.MoveAndResize(new(work.X + (work.Width - width) / 2,work.Y + (work.Height - height) / 2, width, height));
        UpdateMinimumSize();

        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;

        if (Content is FrameworkElement content)
        {
            // Caption button colors are not themed automatically, so they are recomputed whenever
            // the content theme changes.
            content.ActualThemeChanged += (_, _) => UpdateCaptionColors();
            UpdateCaptionColors();
        }

        // Callbacks from WindowCommands are queued onto the UI dispatcher rather than run
        // directly, so page and window calls happen on the UI thread.
        _commands = new(
            WindowNative.GetWindowHandle(this),
            () => DispatcherQueue.TryEnqueue(() => Page?.EmergencyClear()),
            () => DispatcherQueue.TryEnqueue(() => Page?.OnDisplaysChanged()),
            () => DispatcherQueue.TryEnqueue(UpdateMinimumSize),
            () => DispatcherQueue.TryEnqueue(ShowMainWindow),
            ending =>
            {
                // This is recorded before the Closing handler runs, so a shutdown close is not
                // cancelled into the tray. The session is saved here because a hidden window may
                // never get another chance.
                _endingSession = ending;
                if (ending)
                    Page?.SaveSession(false);
            });

        _tray = new(
            () => DispatcherQueue.TryEnqueue(ShowMainWindow),
            () => DispatcherQueue.TryEnqueue(() =>
            {
                ShowMainWindow();
                Page?.OpenSettings();
            }),
            () => DispatcherQueue.TryEnqueue(() => Page?.TogglePause()),
            () => DispatcherQueue.TryEnqueue(() => Page?.EmergencyClear()),
            () => DispatcherQueue.TryEnqueue(ExitApplication));
        _tray.AvailabilityChanged += () => DispatcherQueue.TryEnqueue(() =>
        {
            // Availability events can still arrive after the window closed.
            if (_closed)
                return;
            Page?.SetTrayAvailable(TrayAvailable);
            // If the icon disappears while the window is hidden, the window is shown again so the
            // app stays reachable.
            if (!TrayAvailable)
                ShowMainWindow();
        });

        // Suspension is a clean shutdown and must leave the protected session saved rather than idling in the tray.
        AppWindow.Closing += (_, closing) =>
        {
            // Hiding to the tray happens only when every condition holds. An explicit exit, a
            // Windows session ending, the CloseToTray preference being off, or no usable tray icon
            // each let the close go through, so the window is never hidden with no way to bring it
            // back.
            if (!_exiting && !_endingSession && Preferences.CloseToTray && TrayAvailable)
            {
                closing.Cancel = true;
                HideToTray();
            }
        };

        Closed += (_, _) =>
        {
            // Set first, so callbacks still queued on the dispatcher see it and return instead of
            // touching a closed window or disposed page.
            _closed = true;
            Page?.Dispose();
            _tray?.Dispose();
            // Nulled after disposal so TrayAvailable and UpdateTrayState become no-ops instead of
            // reaching a disposed icon.
            _tray = null;
            _commands?.Dispose();
            _commands = null;
        };

        RootFrame.Navigate(typeof(MainPage));
    }

    /// <summary>
    /// Starts session services after protection has been synchronized with the service.
    /// </summary>
    internal void InitializeSession()
    {
        Page?.InitializeSession();
        Page?.SetTrayAvailable(TrayAvailable);
    }

    /// <summary>
    /// Shows and activates the main window, restoring it when it was minimized.
    /// </summary>
    public void ShowMainWindow()
    {
        if (_closed)
            return;
        AppWindow.Show();

        if (AppWindow.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Minimized)
        {
            presenter.Restore();
        }

        Activate();
    }

    /// <summary>
    /// Persists the current session and hides the window to the notification area.
    /// </summary>
    public void HideToTray()
    {
        if (_closed)
            return;
        // With no tray icon, hiding would leave no visible entry point, so the window is shown
        // instead.
        if (!TrayAvailable)
        {
            ShowMainWindow();
            return;
        }

        // Saved before hiding because a hidden app may be ended without passing through the window
        // again.
        Page?.SaveSession(false);
        AppWindow.Hide();
    }

    /// <summary>
    /// Restores the window for a startup attestation without activating over a confirmation dialog.
    /// </summary>
    public void ShowForAttention()
    {
        // Show(false) makes the window visible without activating it, so a confirmation dialog
        // keeps focus.
        if (!_closed)
            AppWindow.Show(false);
    }

    /// <summary>
    /// Updates the tray tooltip and menu actions to reflect assignment and pause state.
    /// </summary>
    /// <param name="zoneCount">Number of assigned physical zones.</param>
    /// <param name="paused">Whether zone ownership is suspended.</param>
    public void UpdateTrayState(int zoneCount, bool paused, bool automaticEnabled = false, bool hasWindows = false)
        => _tray?.UpdateState(zoneCount, paused, automaticEnabled, hasWindows);

    /// <summary>
    /// Closes the window through the full application shutdown path.
    /// </summary>
    public void ExitApplication()
    {
        // Set before Close so the Closing handler lets this close go through instead of hiding to
        // the tray.
        _exiting = true;
        Close();
    }

    /// <summary>
    /// Constrains window resizing so the daily view remains usable across display scales.
    /// </summary>
    void UpdateMinimumSize()
    {
        double scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96d;
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // Rerun on display changes because the DPI and work area can differ on another
            // monitor. At 125% the minimum is 800x712 px, reduced to the work area less 40 when
            // smaller.
            presenter.PreferredMinimumWidth = Math.Min((int)(640 * scale), work.Width - 40);
            presenter.PreferredMinimumHeight = Math.Min((int)(570 * scale), work.Height - 40);
        }
    }

    /// <summary>
    /// Uses Windows Settings' component colors for title bar buttons.
    /// </summary>
    void UpdateCaptionColors()
    {
        if (Content is not FrameworkElement content)
            return;

        // High contrast takes the system foreground color. Otherwise white or black follows the
        // element's actual theme.
        var foreground = new AccessibilitySettings().HighContrast
            ? new UISettings().GetColorValue(UIColorType.Foreground)
            : (content.ActualTheme == ElementTheme.Dark ? Colors.White : Colors.Black);
        AppWindow.TitleBar.ButtonForegroundColor = foreground;
        AppWindow.TitleBar.ButtonInactiveForegroundColor = foreground;
        AppWindow.TitleBar.ButtonHoverForegroundColor = foreground;
        AppWindow.TitleBar.ButtonPressedForegroundColor = foreground;
        var selection = content.ActualTheme == ElementTheme.Dark
            ? Color.FromArgb(255, 55, 55, 55)
            : Color.FromArgb(255, 230, 230, 230);
        AppWindow.TitleBar.ButtonHoverBackgroundColor = selection;
        AppWindow.TitleBar.ButtonPressedBackgroundColor = content.ActualTheme == ElementTheme.Dark
            ? Color.FromArgb(255, 45, 45, 45) : Color.FromArgb(255, 215, 215, 215);
    }
}
