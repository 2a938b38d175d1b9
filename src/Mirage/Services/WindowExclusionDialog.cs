using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Mirage.Services;

/// <summary>Der Dialog „Fenster ausblenden“: listet die sichtbaren Hauptfenster anderer Programme.</summary>
internal static class WindowExclusionDialog
{
    private delegate bool EnumWindowsProc(nint hwnd, nint data);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, nint data);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint command);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    private const uint GwOwner = 4;
    private const int DwmCloaked = 14;

    /// <summary>Das gewählte Fenster, oder null bei Abbruch.</summary>
    public static async Task<ExcludedWindowItem?> ShowAsync(XamlRoot root, WindowExclusionService service)
    {
        // Windows already in the exclusion list are not offered again.
        var candidates = TopLevelWindows().Where(w => service.Windows.All(x => x.Handle != w.Handle)).ToList();
        var list = new ListView { ItemsSource = candidates, SelectionMode = ListViewSelectionMode.Single, MaxHeight = 360 };
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Fenster ausblenden",
            Content = candidates.Count > 0
                ? list
                : new TextBlock { Text = "Es ist kein anderes Fenster geöffnet.", TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Ausblenden",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // Ausblenden stays disabled until an entry is selected.
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem is not null;
        // Cancelling or closing the dialog yields null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? list.SelectedItem as ExcludedWindowItem : null;
    }

    private static List<ExcludedWindowItem> TopLevelWindows()
    {
        var found = new List<ExcludedWindowItem>();
        var own = (uint)Environment.ProcessId;
        EnumWindowsProc proc = (hwnd, _) =>
        {
            // Owned windows such as dialogs are skipped; only unowned top-level windows are
            // listed.
            if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GwOwner) != 0) return true;
            // Cloaked windows count as visible yet are not on screen. If the DWM query fails, the
            // window is kept.
            if (DwmGetWindowAttribute(hwnd, DwmCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            GetWindowThreadProcessId(hwnd, out uint pid);
            // Mirage's own windows are never offered.
            if (pid == own) return true;
            var title = new StringBuilder(256);
            // Untitled windows are skipped. Titles are cut to 255 characters.
            if (GetWindowText(hwnd, title, title.Capacity) == 0) return true;
            string process;
            // The process may exit between enumeration and lookup. Its window is then skipped.
            try { using var p = Process.GetProcessById((int)pid); process = p.ProcessName; }
            catch (ArgumentException) { return true; }
            found.Add(new ExcludedWindowItem(hwnd, title.ToString(), process));
            return true;
        };
        EnumWindows(proc, 0);
        // The callback runs synchronously inside EnumWindows, and the delegate must not be
        // collected before it returns.
        GC.KeepAlive(proc);
        return found;
    }
}
