namespace Mirage.Core.Patching;

/// <summary>How the new client's manifest marks its files.</summary>
public static class SliceManifest
{
    /// <summary>The group of the files that are hashed on every check.</summary>
    public const string CheckedGroup = "checked";

    /// <summary>A pack piece: <c>packs/&lt;stem&gt;.zip</c> that carries its entry count and unpacked size.</summary>
    public static bool IsUnpacked(PatchFile file) =>
        file.Entries is not null && file.UnpackedSize is not null
        && file.Path.StartsWith("packs/", StringComparison.Ordinal)
        && file.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
        && file.Path.IndexOf('/', "packs/".Length) < 0 && file.Path.Length > "packs/.zip".Length;

    /// <summary>A file the manifest puts in the checked group.</summary>
    public static bool IsChecked(PatchFile file) =>
        !IsUnpacked(file) && string.Equals(file.Group, CheckedGroup, StringComparison.OrdinalIgnoreCase);
}
