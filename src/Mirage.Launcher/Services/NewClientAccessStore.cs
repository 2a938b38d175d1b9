/*
 * Keeps a per-user allow list for the new client in a text file under local application data, and
 * caches it in memory after the first access. Record rewrites the whole file only when the list
 * reports a change.
 */
using System;
using System.IO;
using Mirage.Core.Accounts;

namespace Mirage.Launcher.Services;

internal static class NewClientAccessStore
{
    private static NewClientAccess.AccessList _list;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage",
        "new-client-access.txt");

    private static NewClientAccess.AccessList List
    {
        get
        {
            // The list is read once per process. A missing file passes null to FromText, and any
            // failure is logged and leaves an empty list.
            if (_list != null) return _list;
            try
            {
                _list = NewClientAccess.AccessList.FromText(
                    File.Exists(FilePath) ? File.ReadAllText(FilePath) : null);
            }
            catch (Exception exception) { AppLog.Write("[NC-04]", exception); _list = new NewClientAccess.AccessList(); }

            return _list;
        }
    }

    public static bool Allowed(string? account) => List.Allowed(account);

    public static void Record(string account, bool allowed)
    {
        if (!List.Record(account, allowed)) return;
        AppLog.Write("[NC-12]");
        // A failed write is only logged, so the cached list still holds the change for this run.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, List.ToText()); }
        catch (Exception exception) { AppLog.Write("[NC-04]", exception); }
    }
}
