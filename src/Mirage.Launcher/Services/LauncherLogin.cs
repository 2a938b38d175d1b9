using System.Security.Cryptography;
using Mirage.Core.Accounts;

namespace Mirage.Launcher.Services;

/// <summary>أشكال بيانات الدخول التي يقبلها المشغل قبل إرسالها.</summary>
public static class LauncherLogin
{
    /// <summary>An account name or an email, as the account rules take them.</summary>
    public static bool IsName(string name) =>
        AccountRules.ValidateUsername(name) is null || AccountRules.ValidateEmail(name) is null;

    /// <summary>What the game takes: 1 to 16 printable characters without spaces.</summary>
    public static bool IsPassword(string password) =>
        password.Length is >= 1 and <= AccountRules.PasswordMax && password.All(c => c is >= '!' and <= '~');

    /// <summary>A device key: 64 lowercase hex characters.</summary>
    public static bool IsDeviceKey(string key) => key.Length == 64 && key.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>A login ticket: 16 to 512 characters of a URL-safe token.</summary>
    public static bool IsTicket(string ticket) =>
        ticket.Length is >= 16 and <= 512 && ticket.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '~');

    public static string NewDeviceKey() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
}
