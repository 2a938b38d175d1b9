using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mirage.Launcher.Services;

/// <summary>
/// حفظ الحسابات لمستخدم ويندوز الحالي تحت LocalAppData\Mirage. مفاتيح الأجهزة أسرار، فتُحمى بـ DPAPI.
/// </summary>
public static class LauncherAccounts
{
    private sealed record Stored(string Account, string ProtectedKey, DateTimeOffset LastUsed);
    private sealed record StoredList(string? Selected, List<Stored> Items);

    private static readonly byte[] Entropy = "Mirage.Launcher.Accounts"u8.ToArray();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage", "accounts.json");

    /// <summary>An empty list when nothing is saved or the file can't be read.</summary>
    public static SavedAccountList Load()
    {
        var list = new SavedAccountList();
        try
        {
            if (!File.Exists(FilePath)) return list;
            var stored = JsonSerializer.Deserialize<StoredList>(File.ReadAllText(FilePath));
            foreach (var s in stored?.Items ?? [])
            {
                var key = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(s.ProtectedKey), Entropy, DataProtectionScope.CurrentUser));
                if (LauncherLogin.IsDeviceKey(key)) list.Upsert(s.Account, key, s.LastUsed);
            }
            if (!list.Select(stored?.Selected)) list.Select(list.Items.MaxBy(a => a.LastUsed)?.Account);
        }
        catch (Exception ex) { AppLog.Write("[LA-07]", ex); }
        return list;
    }

    public static void Save(SavedAccountList list)
    {
        try
        {
            var stored = new StoredList(list.Selected, list.Items.Select(a => new Stored(a.Account,
                Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(a.Key), Entropy, DataProtectionScope.CurrentUser)),
                a.LastUsed)).ToList());
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(stored));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception ex) { AppLog.Write("[LA-07]", ex); }
    }
}
