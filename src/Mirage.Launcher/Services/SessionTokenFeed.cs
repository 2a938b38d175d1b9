using System.IO.MemoryMappedFiles;
using System.Text;

namespace Mirage.Launcher.Services;

/// <summary>
/// رمز الجلسة للعبة الجارية، في ذاكرة مشتركة تقرؤها اللعبة و<see cref="LoginFeed"/>: الوسم "MTK1" عند 0،
/// رقم الجيل عند 4 (فردي أثناء الكتابة)، طول الرمز عند 8، والرمز عند 10؛ كتلة الدخول عند 2048.
/// </summary>
public sealed class SessionTokenFeed
{
    private const long MapBytes = 4096;
    private const int MaxTokenBytes = 1024;

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private readonly object _write = new();
    private uint _generation;

    private SessionTokenFeed(string mapName, MemoryMappedFile map)
    {
        MapName = mapName;
        _map = map;
        _view = map.CreateViewAccessor(0, MapBytes, MemoryMappedFileAccess.ReadWrite);
        _generation = _view.ReadUInt32(4) & ~1u;
    }

    /// <summary>The map's name, which the game and LoginFeed open.</summary>
    public string MapName { get; }

    /// <summary>The token last written.</summary>
    public string Current { get; private set; } = "";

    /// <summary>The feed map of the launcher's own games: the one the native start made, or a new one.</summary>
    public static string NameForThisLauncher => $"Local\\Mirage.Token.{Environment.ProcessId}";

    /// <summary>Opens the feed the native start made (or makes it) and writes the token; null on failure.</summary>
    public static SessionTokenFeed? AttachToActive(bool nativeFeed, string token)
    {
        try
        {
            var name = NameForThisLauncher;
            var map = nativeFeed
                ? MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite)
                : MemoryMappedFile.CreateOrOpen(name, MapBytes, MemoryMappedFileAccess.ReadWrite);
            var feed = new SessionTokenFeed(name, map);
            feed.Update(token);
            return feed;
        }
        catch (Exception ex)
        {
            AppLog.Write("[AT-09]", ex);
            return null;
        }
    }

    /// <summary>Writes a new token; false when it is the one already there or too long.</summary>
    public bool Update(string token)
    {
        var bytes = Encoding.ASCII.GetBytes(token);
        if (bytes.Length > MaxTokenBytes) return false;
        lock (_write)
        {
            if (token == Current) return false;
            _view.Write(4, ++_generation);
            Thread.MemoryBarrier();
            _view.WriteArray(0, "MTK1"u8.ToArray(), 0, 4);
            _view.Write(8, (ushort)bytes.Length);
            _view.WriteArray(10, bytes, 0, bytes.Length);
            Thread.MemoryBarrier();
            _view.Write(4, ++_generation);
            Current = token;
            return true;
        }
    }
}
