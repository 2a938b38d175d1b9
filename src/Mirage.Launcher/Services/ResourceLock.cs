using Mirage.Integrity;

namespace Mirage.Launcher.Services;

/// <summary>
/// يحجز الملفات المُتحقَّق منها (الجداول وملفات الشخصيات والملف التنفيذي) للقراءة المشتركة فقط، من الفحص حتى التشغيل،
/// فلا يغيّرها أحد بينهما.
/// </summary>
public static class ResourceLock
{
    private static readonly object Gate = new();
    private static readonly List<FileStream> Held = [];
    private static string? _heldFor;

    public static void Acquire(string clientDirectory, string? gameExecutable = null)
    {
        lock (Gate)
        {
            // The same directory, compared without case, keeps the handles already held and skips
            // the rescan.
            if (_heldFor is not null && string.Equals(_heldFor, clientDirectory, StringComparison.OrdinalIgnoreCase)) return;
            ReleaseHeld();
            _heldFor = clientDirectory;
            var root = Path.GetFullPath(clientDirectory);
            var exe = Path.Combine(root, gameExecutable ?? BuiltIn.GameExecutable);
            foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // Forward slashes give the form CheckedFiles.IsChecked is called with. The
                // executable is matched by full path instead.
                var rel = Path.GetRelativePath(root, path).Replace('\\', '/');
                if (!CheckedFiles.IsChecked(rel) && !string.Equals(path, exe, StringComparison.OrdinalIgnoreCase)) continue;
                // FileShare.Read lets others read the file but not write or delete it while the
                // handle is open. A file that cannot be opened is logged and left unheld.
                try { Held.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Write("[AT-08]", ex); }
            }
        }
    }

    public static void Release()
    {
        lock (Gate) ReleaseHeld();
    }

    private static void ReleaseHeld()
    {
        foreach (var s in Held) s.Dispose();
        Held.Clear();
        _heldFor = null;
    }
}
