/*
 * Keeps the launcher's on/off switch for the new client in a text file under the local application
 * data Mirage folder. From LauncherConfig it derives the client's directory, patch URL and
 * version-state file, and it builds the MirageClient.exe command line.
 */
using Mirage.Core.Patching;

namespace Mirage.Launcher.Services;

/// <summary>
/// Launcher-side state and command line for the new client.
///
/// This is ordinary launcher data (a file under %LocalAppData%), so it reaches the client only as
/// command-line arguments.
/// </summary>
public static class NewClient
{
    public const string ExeName = "MirageClient.exe";

    private static string StateDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage");

    private static string FilePath => Path.Combine(StateDir, "new-client.txt");

    /// <summary>Where the client writes its log.</summary>
    public static string LogPath => Path.Combine(StateDir, "client.log");

    public static string Directory(LauncherConfig cfg) => Path.Combine(cfg.ClientDirectory, "newclient");

    public static string SliceBaseUrl(LauncherConfig cfg) => cfg.PatchBaseUrl.TrimEnd('/') + "-newclient";

    public static SlicePass.VersionStore Versions() =>
        new(Path.Combine(StateDir, "patch-state", "newclient-version.txt"));

    /// <summary>Defaults off, and stays off until explicitly turned on.</summary>
    public static bool Load()
    {
        try { return File.Exists(FilePath) && string.Equals(File.ReadAllText(FilePath).Trim(), "on", StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) { AppLog.Write("[NC-04]", e); return false; }
    }

    public static void Save(bool on)
    {
        try
        {
            // The name is fully qualified because, inside this class, Directory would otherwise
            // resolve to its own method.
            System.IO.Directory.CreateDirectory(StateDir);
            File.WriteAllText(FilePath, on ? "on" : "off");
        }
        catch (Exception e) { AppLog.Write("[NC-04]", e); }
    }

    /// <summary>
    /// Arguments for MirageClient.exe. Every path is passed explicitly rather than inherited
    /// from the working directory.
    /// </summary>
    public static string Arguments(LauncherConfig cfg, GameMode mode, string? gateHost)
    {
        string client = NewClient.Directory(cfg);
        string classic = cfg.ClientDirectory;
        // Map, terrain and asset folders hang off the new client's assets folder, while tables,
        // sound and minimap come from the classic client directory.
        string assets = Path.Combine(client, "assets");

        // Paths are quoted, since MirageClient.exe tokenises on whitespace.
        static string Q(string key, string path) => key + "=\"" + path + "\"";

        var parts = new List<string>
        {
            "--rendering-method gl_compatibility",
            "--log-file \"" + NewClient.LogPath + "\"",
            "--",
            "launcher=1",
            mode == GameMode.PvP ? "world=1" : "world=0",
            "host=" + (gateHost ?? "127.0.0.1"),
            $"login-port={(cfg.GatePorts.Count > 0 ? cfg.GatePorts[0] : 9010)}",
            "key-id=1",
            Q("tables", Path.Combine(classic, mode == GameMode.PvP ? "ressyspvp" : "ressystem")),
            Q("sound", Path.Combine(classic, "ressound")),
            Q("minimap", Path.Combine(classic, "resmenu", "minimap")),
            Q("map", Path.Combine(assets, "maps", "Rou", "map_rou_batched.glb")),
            Q("htd", Path.Combine(assets, "maps", "Rou", "data", "Rou.HTD")),
            Q("ground", Path.Combine(assets, "maps", "Rou", "terrain")),
        };

        // Each pair maps a setting key to a folder under assets. For example, ("mobskills",
        // "mobs_skills") becomes mobskills="<client>\newclient\assets\mobs_skills".
        foreach ((string key, string dir) in new[]
        {
            ("mobs", "mobs"),
            ("mobskills", "mobs_skills"),
            ("mounts", "mounts"),
            ("pups", "pups"),
            ("pets", "pets"),
            ("parts", "parts"),
            ("login", "login"),
            ("effects", "effects"),
            ("icons", "icons"),
            ("maps", "maps"),
            ("ui", "ui"),
            ("minihouse", "minihouse"),
            ("minihousecards", "minihouse_house"),
            ("minihouseouter", "minihouse_outdoor"),
        })
        {
            parts.Add(Q(key, Path.Combine(assets, dir)));
        }

        return string.Join(' ', parts);
    }
}
