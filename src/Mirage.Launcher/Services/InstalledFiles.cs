using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mirage.Launcher.Services;

/// <summary>
/// Persisted per-file SHA-256 hashes for the installed client, kept in a file per client
/// directory. Lets the next launch's fast path re-hash exactly the recorded files instead of
/// trusting size and time.
/// </summary>
public static class InstalledFiles
{
    private static string FilePath(string clientDirectory)
    {
        // Full path, trailing separators trimmed and upper-cased, so "C:\Game\" and "c:\game"
        // share one store. Its 16 hex characters are the first 8 bytes of the SHA-256.
        var normalized = Path.GetFullPath(clientDirectory).TrimEnd('\\', '/').ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).Substring(0, 16).ToLowerInvariant();
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage", "patch-state", hash + ".json");
    }

    /// <summary>Empty on any failure; only entries with a 64-digit hex hash are kept.</summary>
    public static IReadOnlyDictionary<string, string> Load(string clientDirectory)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var path = FilePath(clientDirectory);
            if (!File.Exists(path))
            {
                return result;
            }
            var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path));
            if (raw == null)
            {
                return result;
            }
            foreach (var (relative, hash) in raw)
            {
                // A SHA-256 hash is 32 bytes, written as 64 hex digits; other entries are dropped.
                if (!string.IsNullOrEmpty(relative) && hash != null && hash.Length == 64 && hash.All(Uri.IsHexDigit))
                {
                    result[relative] = hash;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("[MX-08]", ex);
            // No partially read entries are returned after a failure.
            result.Clear();
        }
        return result;
    }

    public static void Save(string clientDirectory, IReadOnlyDictionary<string, string> files)
    {
        try
        {
            var path = FilePath(clientDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written to a temp file first and then moved over the old file, so an interrupted
            // write leaves the previous store in place.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(files));
            File.Move(temp, path, true);
        }
        catch (Exception ex)
        {
            AppLog.Write("[MX-09]", ex);
        }
    }

    /// <summary>Discards the record, so the next launch reverifies everything once before
    /// rebuilding the store.</summary>
    public static void Clear(string clientDirectory)
    {
        // A failed delete is ignored; an absent file already means there is no record.
        try { File.Delete(FilePath(clientDirectory)); } catch { }
    }
}
