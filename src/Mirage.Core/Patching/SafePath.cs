namespace Mirage.Core.Patching;

public static class SafePath
{
    /// <summary>True only if <paramref name="relative"/> is a safe portable relative path.</summary>
    public static bool IsValidRelative(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative)) return false;
        if (relative.Length > 512) return false;
        if (Path.IsPathRooted(relative)) return false;   // /x, \x, C:\x, C:/x
        if (relative.Contains('\0')) return false;
        // A colon also rules out NTFS alternate data streams such as "a.txt:s".
        if (relative.Contains(':')) return false;         // blocks drive-relative 'C:'
        if (relative.StartsWith('/') || relative.StartsWith('\\')) return false;

        foreach (var part in relative.Split('/', '\\'))
        {
            // Empty segments reject doubled slashes and trailing separators.
            if (part.Length == 0) return false;
            if (part == "." || part == "..") return false;
            // Windows removes trailing dots and spaces, so "a." would silently point at "a".
            if (part.EndsWith('.') || part.EndsWith(' ')) return false; // Windows normalization
            if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Join with the manifest's relative path and prove the result stays inside
    /// <paramref name="root"/>. Returns the safe full path, or throws.
    /// Final resolved path must start with root+DirectorySeparatorChar.
    /// </summary>
    public static string Combine(string root, string relative)
    {
        if (!IsValidRelative(relative))
            throw new InvalidDataException($"Unsafe path in manifest: '{relative}'");

        // The trailing separator stops "C:\game2" from passing a prefix check against "C:\game".
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
                          + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(fullRoot,
                          relative.Replace('/', Path.DirectorySeparatorChar)));

        // This second containment check runs after full resolution, as a backstop to the syntax
        // checks.
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Path escapes client folder: '{relative}'");

        return full;
    }
}
