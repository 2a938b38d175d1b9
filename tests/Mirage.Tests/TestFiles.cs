using System.Text;
using Mirage.Core.Patching;

namespace Mirage.Tests;

internal static class TestFiles
{
    /// <summary>Writes a file under <paramref name="root"/> and returns its manifest entry.</summary>
    public static PatchFile Put(string root, string path, string content)
    {
        var full = SafePath.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return new PatchFile { Path = path, Size = content.Length, Sha256 = Hashing.Sha256Hex(Encoding.UTF8.GetBytes(content)) };
    }
}
