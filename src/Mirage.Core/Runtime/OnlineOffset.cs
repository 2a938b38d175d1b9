namespace Mirage.Core.Runtime;

/// <summary>
/// An operator-set correction added to the live count the game shows. It is kept in a
/// small text file, with the number on the first line and a note on who set it, and
/// when, on the second. It is read at login, so a correction takes effect on the next
/// login.
/// </summary>
public static class OnlineOffset
{
    /// <summary>Where the correction file lives by default.</summary>
    public const string DefaultPath = @"C:\mirage\online\offset.txt";

    /// <summary>The largest correction allowed either way.</summary>
    public const int Limit = 10000;

    /// <summary>0 when the file is absent, unreadable, not a number, or outside ±<see cref="Limit"/>.
    /// No failure mode a missing file can have should reach the server as a wrong number,
    /// so every one of them is "no correction".</summary>
    public static int Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return 0;
            // Sharing ReadWrite and Delete keeps this reader from blocking a writer's move over
            // the file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            // Only the trimmed first line counts. Invariant culture with only a leading sign:
            // "+250" and "-30" parse, while "1,000", "1e3" and "10001" all give 0.
            return int.TryParse((reader.ReadLine() ?? "").Trim(),
                       System.Globalization.NumberStyles.AllowLeadingSign,
                       System.Globalization.CultureInfo.InvariantCulture, out var value)
                   && Math.Abs(value) <= Limit
                ? value : 0;
        }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    /// <summary>Clamp at zero: a displayed count cannot be negative.</summary>
    public static int Apply(int live, int offset) => Math.Max(0, live + offset);

    /// <summary>Write the file through a temporary file and a move, so a reader mid-login
    /// never sees a half-written number.</summary>
    public static void Write(string path, int offset, string staff, DateTime utcNow)
    {
        // The same bound as Read, so any value written is read back unchanged.
        if (Math.Abs(offset) > Limit)
            throw new ArgumentOutOfRangeException(nameof(offset), $"at most {Limit} either way");
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's folder, so the move is a rename on one volume.
        var temp = Path.Combine(directory, Path.GetFileName(path) + ".tmp");
        // The note is for a human reading the file: keep a short name and strip anything
        // that could split the line.
        var who = new string((staff ?? "").Where(c => !char.IsControl(c)).Take(40).ToArray());
        File.WriteAllText(temp,
            offset.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
            + $"set by {who} at {utcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}Z\n");
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>The second line, if any: who set it and when. It is not load-bearing,
    /// and a reader that finds no number never looks at it.</summary>
    public static string ReadNote(string path)
    {
        try
        {
            if (!File.Exists(path)) return "";
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            // Skips the number line; a file with one line gives "".
            reader.ReadLine();
            return reader.ReadLine()?.Trim() ?? "";
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }
}
