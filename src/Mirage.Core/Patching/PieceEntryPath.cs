namespace Mirage.Core.Patching;

/// <summary>The names a pack piece may give its files.</summary>
public static class PieceEntryPath
{
    /// <summary>
    /// A relative path of '/'-separated names: no directory entry, backslash, root, drive,
    /// empty, "." or ".." segment.
    /// </summary>
    public static bool IsSafe(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Contains('\\') || name.Contains(':') || name.StartsWith('/')
            || name.EndsWith('/'))
            return false;
        return name.Split('/').All(part => part.Length > 0 && part != "." && part != "..")
            && SafePath.IsValidRelative(name);
    }
}
