using System.IO;

namespace Mirage.Launcher.Services;

/// <summary>
/// The last chosen game mode, shared by the portal and Settings. Plain-text file in the local
/// application data folder: an absent file just means PvE.
/// </summary>
public static class GameModeStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage", "mode.txt");

    public static GameMode Load()
    {
        try
        {
            // Only "pvp", trimmed and in any case, selects PvP. Empty, unknown or unreadable
            // content falls back to PvE.
            if (File.Exists(FilePath) && string.Equals(File.ReadAllText(FilePath).Trim(), "pvp", StringComparison.OrdinalIgnoreCase))
            {
                return GameMode.PvP;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("[GM-01]", ex);
        }
        return GameMode.PvE;
    }

    public static void Save(GameMode mode)
    {
        try
        {
            // WriteAllText does not create directories, so the folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, mode == GameMode.PvP ? "pvp" : "pve");
        }
        catch (Exception ex)
        {
            AppLog.Write("[GM-02]", ex);
        }
    }
}

/// <summary>
/// Keeps the option files in the PvP-mode settings folder (ressyspvp) in line with the client's
/// current settings, leaving every other file in either folder untouched.
/// </summary>
public static class PvpSettingsFiles
{
    /// <summary>The PvE-mode settings folder — the PvE default.</summary>
    public const string PveFolder = "ressystem";

    /// <summary>The PvP-mode settings folder.</summary>
    public const string PvpFolder = "ressyspvp";

    private static readonly string[] Files = ["Option.mco", "OptionSound.mco"];

    /// <summary>
    /// Overwrites the option files in the PvP folder with the client's current settings.
    /// </summary>
    public static void MirrorAfterApply(string clientDirectory)
    {
        Copy(clientDirectory, overwrite: true);
    }

    /// <summary>
    /// Seeds any option files still missing from the PvP folder; never overwrites a file
    /// already there.
    /// </summary>
    public static void FillMissing(string clientDirectory)
    {
        Copy(clientDirectory, overwrite: false);
    }

    private static void Copy(string clientDirectory, bool overwrite)
    {
        var pvpDirectory = Path.Combine(clientDirectory, PvpFolder);
        // Without a PvP folder nothing is copied; this class never creates that folder.
        if (!Directory.Exists(pvpDirectory))
        {
            return;
        }

        foreach (var name in Files)
        {
            // Each file has its own try block, so a failure on one still lets the other be copied.
            try
            {
                var source = Path.Combine(clientDirectory, PveFolder, name);
                var destination = Path.Combine(pvpDirectory, name);
                if (!File.Exists(source) || (!overwrite && File.Exists(destination)))
                {
                    continue;
                }

                // Overwrite is always true here, because fill mode has already skipped any
                // existing destination.
                File.Copy(source, destination, overwrite: true);
            }
            catch (Exception ex)
            {
                AppLog.Write("[GM-03]", ex);
            }
        }
    }
}
