using System.Text;

namespace Mirage.Core.Runtime;

/// <summary>The shared-memory block <see cref="LaunchEnvPublisher"/> writes for the game.</summary>
public static class LaunchEnvBlock
{
    /// <summary>The block's size, header and closing NUL included.</summary>
    public const int BlockSize = 16384;

    /// <summary>Room for the body after the 8-byte "MRGENV1\n" header and the closing NUL.</summary>
    public const int MaxBody = BlockSize - 8 - 1;

    /// <summary>
    /// <c>NAME=value</c> lines (UTF-8, each ending in '\n') of the values that are set; null when
    /// none is set, or when they do not fit the block.
    /// </summary>
    public static byte[]? BuildBody(IEnumerable<KeyValuePair<string, string?>> values)
    {
        var sb = new StringBuilder();
        foreach (var (name, value) in values)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(name)) continue;
            sb.Append(name).Append('=').Append(value.Replace('\n', ' ').Replace('\0', ' ')).Append('\n');
        }
        if (sb.Length == 0) return null;
        var body = Encoding.UTF8.GetBytes(sb.ToString());
        return body.Length <= MaxBody ? body : null;
    }

    /// <summary>The block's name for one game process.</summary>
    public static string NameFor(uint processId) => $"Local\\MirageLaunchEnv_{processId}";
}
