using Mirage.Core.Patching;

namespace Mirage.Core.Runtime;

/// <summary>
/// Reduced-effects mode: move a published list of cinematic files out of the game
/// folder into a store folder, and move them back on request. Nothing is edited or
/// removed permanently; the files are put back as they were. Only the published list
/// is ever touched, and only those paths.
/// </summary>
public static class ReducedEffects
{
    /// <summary>Where the files wait, inside the launcher's own play folder.</summary>
    public const string StoreFolder = "MirageEffectsOff";

    /// <summary>The published list (one relative path per line, # comments).
    /// Entries that could not be kept inside the play folder, or that point back into
    /// the store, are dropped rather than trusted.</summary>
    public static IReadOnlyList<string> ParseList(string text)
    {
        // Entries that differ only in case count once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paths = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Backslashes are normalised before the store check, so "MirageEffectsOff\x" is
            // dropped too.
            line = line.Replace('\\', '/');
            // A listed path inside the store would move stored files into the store itself.
            if (line.StartsWith(StoreFolder + "/", StringComparison.OrdinalIgnoreCase)) continue;
            if (!SafePath.IsValidRelative(line)) continue;
            if (seen.Add(line)) paths.Add(line);
        }
        return paths;
    }

    public sealed record Outcome(int Moved, int Already, int Failed);

    /// <summary>Move each listed file that is still in the play folder into the store,
    /// keeping its relative path. A hide also brings back stored files whose names
    /// have left the published list.</summary>
    public static Outcome Hide(string clientDirectory, IReadOnlyCollection<string> list)
    {
        var store = Path.Combine(clientDirectory, StoreFolder);
        // Case-insensitive, matching ParseList's de-duplication and the relative paths MoveBack
        // produces.
        var listed = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
        int moved = 0, already = 0, failed = 0;
        foreach (var rel in list)
        {
            try
            {
                var from = SafePath.Combine(clientDirectory, rel);
                var to = SafePath.Combine(store, rel);
                // A file found in neither place is counted in none of the three totals.
                if (File.Exists(from))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    if (File.Exists(to)) File.Delete(to);   // a newer copy replaces the old one
                    File.Move(from, to);
                    moved++;
                }
                else if (File.Exists(to)) already++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { failed++; }
        }
        // Runs after the listed moves, so files just stored stay stored. Only its failures are
        // reported; its moves are not counted.
        var restored = MoveBack(clientDirectory, rel => !listed.Contains(rel));
        return new Outcome(moved, already, failed + restored.Failed);
    }

    /// <summary>Put everything in the store back where it was (restore; never blocked).</summary>
    public static Outcome Restore(string clientDirectory) => MoveBack(clientDirectory, _ => true);

    /// <summary>True when the store holds any file.</summary>
    public static bool AnyHidden(string clientDirectory)
    {
        var store = Path.Combine(clientDirectory, StoreFolder);
        try { return Directory.Exists(store) && Directory.EnumerateFiles(store, "*", SearchOption.AllDirectories).Any(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static Outcome MoveBack(string clientDirectory, Func<string, bool> which)
    {
        var store = Path.Combine(clientDirectory, StoreFolder);
        if (!Directory.Exists(store)) return new Outcome(0, 0, 0);
        int moved = 0, already = 0, failed = 0;
        List<string> stored;
        // If the store cannot be listed, that counts as a single failure.
        try { stored = Directory.EnumerateFiles(store, "*", SearchOption.AllDirectories).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new Outcome(0, 0, 1); }
        foreach (var path in stored)
        {
            // Forward slashes, so the relative path matches list entries.
            var rel = Path.GetRelativePath(store, path).Replace('\\', '/');
            if (!which(rel)) continue;
            try
            {
                var to = SafePath.Combine(clientDirectory, rel);
                if (File.Exists(to))
                {
                    // A copy of the same name is already back in the game folder: keep it.
                    File.Delete(path);
                    already++;
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Move(path, to);
                moved++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { failed++; }
        }
        // Runs even after failures; only empty folders are removed.
        RemoveEmptyFolders(store);
        return new Outcome(moved, already, failed);
    }

    private static void RemoveEmptyFolders(string store)
    {
        try
        {
            // Longest paths first, so children go before their parents and a parent emptied this
            // way is removed too.
            foreach (var dir in Directory.EnumerateDirectories(store, "*", SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length))
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            // The store goes only when empty, so AnyHidden then finds no folder.
            if (!Directory.EnumerateFileSystemEntries(store).Any()) Directory.Delete(store);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* leftovers are harmless */ }
    }
}
