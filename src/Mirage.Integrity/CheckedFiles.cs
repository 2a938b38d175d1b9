namespace Mirage.Integrity;

/// <summary>
/// Decides which files of the client take part in the attestation. A file not
/// listed here is not measured.
/// </summary>
public static class CheckedFiles
{
	private static readonly char[] Separators = ['/', '\\'];

	/// <summary>
	/// Whether the path is a data table (.shn) that lies directly inside the
	/// ressystem or ressyspvp directory.
	/// </summary>
	public static bool IsTable(string path)
	{
		// Two leading segments: <directory>/<file>. One segment is a root-level file;
		// three or more is a subdirectory a table file does not live in.
		var slash = path.IndexOfAny(Separators);
		// -1 means there is no separator and 0 means the path starts with one. Neither has a
		// directory segment, so neither is a table.
		if (slash <= 0)
			return false;

		var directory = path.AsSpan(0, slash);
		if (directory.Equals("ressystem", StringComparison.OrdinalIgnoreCase)
		    is false
		    && directory.Equals("ressyspvp", StringComparison.OrdinalIgnoreCase)
		    is false)
			return false;

		var file = path.AsSpan(slash + 1);
		// Any further separator puts the file in a subdirectory, so ressystem/a/b.shn is rejected.
		return file.IndexOfAny(Separators) < 0
		       && file.EndsWith(".shn", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Whether the path is covered by the attestation at all.</summary>
	public static bool IsChecked(string path) =>
		IsTable(path) || CharacterResourcePaths.Paths.Contains(path);
}
