using Microsoft.UI.Xaml;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Mirage.Services;

namespace Mirage;

public partial class App : Application
{
    private SingleInstance _instance;

    internal Preferences Preferences { get; } = Preferences.Load();

    public MainWindow MainWindow { get; private set; }

    public App()
    {
        // Handled is left unset, so the error is recorded but still takes its normal course.
        UnhandledException += (_, args) =>
        {
            LogFailure(args.Exception);
        };

        InitializeComponent();

        // The process culture is pinned, so each UI thread inherits the same
        // formatting regardless of the user's regional settings.
        var culture = CultureInfo.GetCultureInfo("de-DE");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    private static void LogFailure(Exception exception)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Mirage");
            Directory.CreateDirectory(folder);
            File.AppendAllText(
                Path.Combine(folder, "errors.log"),
                $"{DateTimeOffset.Now:u}\n{exception}\n\n");
        }
        catch
        {
            // Logging cannot be allowed to mask the actual failure.
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _instance = new SingleInstance();
        // A later copy never creates a window: it brings the running one forward, releases its own
        // instance and exits.
        if (!_instance.IsFirst)
        {
            SingleInstance.ShowExistingWindow();
            _instance.Dispose();
            _instance = null;
            Exit();
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Closed += (_, _) =>
        {
            // Nulled after disposal so a repeated Closed event disposes it only once.
            _instance?.Dispose();
            _instance = null;
        };
        // Must run before the branch below, which reads TrayAvailable and
        // StartupRequiresAttention.
        MainWindow.InitializeSession();

        // Autostart must never seize the foreground. It also stays put if the
        // tray icon never came up: a hidden-to-tray app with no tray icon is
        // unreachable, so in that case it degrades to showing the window.
        // The same applies when startup needs the user's attention.
        if (Environment.GetCommandLineArgs().Any(argument =>
                string.Equals(argument, "--autostart", StringComparison.OrdinalIgnoreCase))
            && Preferences.StartInTray
            && MainWindow.TrayAvailable
            && !MainWindow.StartupRequiresAttention)
        {
            MainWindow.HideToTray();
        }
        else
        {
            MainWindow.ShowMainWindow();
        }
    }
}
