namespace Mirage.Launcher.Services;

/// <summary>
/// The one launcher setting that lives here rather than on the server. It
/// cannot gate game logic: the window draws before sign-in, and the server
/// must not learn who prefers theatre.
/// </summary>
public static class LauncherMotion
{
    /// <summary>
    /// The file sits under LocalAppData, so the setting is per Windows user and never depends on
    /// sign-in.
    /// </summary>
    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Mirage",
            "launcher-motion.txt");

    // Defaults on: it is the shipped feature. 'off' remains the kill switch.
    public static bool Load()
    {
        // A read failure is only logged, so a broken file cannot switch motion off.
        try
        {
            if (File.Exists(FilePath))
            {
                string mode = File.ReadAllText(FilePath).Trim();
                if (string.Equals(mode, "off", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (string.Equals(mode, "on", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (Exception e) { AppLog.Write("[MX-19]", e); }
        // A missing file, blank text or anything other than on/off all read as on.
        return true;
    }

    public static void Save(bool on)
    {
        try
        {
            // The folder may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, on ? "on" : "off");
        }
        catch (Exception e) { AppLog.Write("[MX-19]", e); }
    }
}
