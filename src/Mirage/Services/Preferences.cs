using System.Text.Json;
using Mirage.Core;

namespace Mirage.Services;

/// <summary>Ein gespeicherter Bereich der letzten Sitzung.</summary>
internal sealed record SavedZone(string Name, ScreenRect Bounds, bool IsMonitor);

/// <summary>
/// Die Einstellungen und die zuletzt gewählten Bereiche, als JSON unter LocalAppData\Mirage.
/// </summary>
internal sealed class Preferences
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private string _path = DefaultPath;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage", "settings.json");

    public bool StartInTray { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool RestoreLastZones { get; set; } = true;
    public bool LastSessionPaused { get; set; }
    public bool AutoCoverPasswords { get; set; }
    public bool ShowBorders { get; set; } = true;
    public bool BrowserExtensionEnabled { get; set; }
    /// <summary>"System", "Light" oder "Dark".</summary>
    public string Theme { get; set; } = "System";

    int _passwordRefreshRate = 10;
    /// <summary>Aktualisierungen der Passwortabdeckung pro Sekunde, 5 bis 30.</summary>
    public int PasswordRefreshRate { get => _passwordRefreshRate; set => _passwordRefreshRate = Math.Clamp(value, 5, 30); }

    public List<SavedZone> Zones { get; set; } = [];
    public List<DisplayInfo> Displays { get; set; } = [];

    /// <summary>Liest die gespeicherten Einstellungen; fehlt die Datei oder ist sie beschädigt, gelten die Standardwerte.</summary>
    public static Preferences Load() => Load(DefaultPath);

    internal static Preferences Load(string path)
    {
        Preferences? loaded = null;
        try
        {
            if (File.Exists(path)) loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        loaded ??= new Preferences();
        loaded._path = path;
        loaded.Zones ??= [];
        loaded.Displays ??= [];
        return loaded;
    }

    /// <summary>False, wenn die Datei nicht geschrieben werden konnte.</summary>
    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(this, Json));
            File.Move(_path + ".tmp", _path, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
