using Microsoft.Win32;

namespace Mirage.Services;

/// <summary>
/// Autostart über den Run-Schlüssel des Benutzers; ob Windows ihn in „Apps → Autostart“ abgeschaltet hat,
/// steht im StartupApproved-Schlüssel.
/// </summary>
internal static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string ValueName = "Mirage";

    private static string Command => $"\"{Environment.ProcessPath}\" --autostart";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(ValueName) is string command && command.Length > 0;
    }

    /// <summary>Windows hat den Eintrag deaktiviert: das erste Byte des StartupApproved-Werts ist ungerade.</summary>
    public static bool IsDisabledByWindows()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ApprovedKey);
        return key?.GetValue(ValueName) is byte[] { Length: > 0 } flags && (flags[0] & 1) != 0;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
        if (enabled) key.SetValue(ValueName, Command, RegistryValueKind.String);
        else key.DeleteValue(ValueName, false);
    }
}
