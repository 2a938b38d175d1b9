/*
 * Appends timestamped one-line messages to a log file. The file's path is resolved once when the
 * type is first used: a folder under local application data, or the temp folder if that fails.
 * Each write runs under a shared lock, first halves the file once it passes 64 KB and then appends
 * the message. Every failure is swallowed.
 */
using System;
using System.IO;

namespace Mirage.Launcher.Services;

public static class AppLog
{
    private const long MaxBytes = 64L * 1024;
    private static readonly object Gate = new();
    public static string Path { get; } = ResolvePath();

    private static string ResolvePath()
    {
        try
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage");
            Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "launcher.log");
        }
        catch
        {
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mirage-launcher.log");
        }
    }

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Trim();
                // Newlines in the message become spaces, so each entry stays on one line and
                // Trim's line-based halving never splits an entry.
                File.AppendAllText(Path,
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  {OneLine(message)}{Environment.NewLine}");
            }
        }
        catch
        {
            // logging must never take the app down
        }
    }

    public static void Write(string context, Exception ex) => Write($"{context} {ex}");

    private static string OneLine(string s) =>
        s.Replace("\r", " ").Replace("\n", " ").Trim();

    private static void Trim()
    {
        try
        {
            var info = new FileInfo(Path);
            if (!info.Exists || info.Length <= MaxBytes)
                return;
            var lines = File.ReadAllLines(Path);
            File.WriteAllLines(Path, lines[(lines.Length / 2)..]);
        }
        catch
        {
            try { File.Delete(Path); } catch { }
        }
    }
}
