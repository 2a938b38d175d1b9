/*
 * Checks account sign-up input. Each validator applies its rules in a fixed order and returns the
 * first failing rule's user-facing message, or null when the value passes, so each field reports
 * at most one problem. ValidateAll runs all three validators and keeps only the non-null messages,
 * so valid input yields an empty list. Nothing is shared between calls except the constants and
 * the generated regexes.
 */
using System.Text.RegularExpressions;

namespace Mirage.Core.Accounts;

public static partial class AccountRules
{
    public const int UsernameMin = 4, UsernameMax = 16;
    public const int PasswordMin = 6, PasswordMax = 16;
    public const int EmailMax = 64;

    [GeneratedRegex("^[A-Za-z0-9]+$")] private static partial Regex AlphaNumeric();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailShape();

    public static string? ValidateUsername(string value)
    {
        if (string.IsNullOrEmpty(value))                 return "Choose a username.";
        // Length is checked before characters, so "ab!" (3 long) reports the length message rather
        // than the character one.
        if (value.Length is < UsernameMin or > UsernameMax) return $"Username must be {UsernameMin}–{UsernameMax} characters.";
        // Only ASCII letters and digits match, so "user_1" and accented letters are rejected.
        if (!AlphaNumeric().IsMatch(value))              return "Letters and numbers only.";
        return null;
    }

    public static string? ValidatePassword(string value)
    {
        if (string.IsNullOrEmpty(value))                 return "Choose a password.";
        if (value.Length is < PasswordMin or > PasswordMax) return $"Password must be {PasswordMin}–{PasswordMax} characters.";

        // Everything printable except space, so symbols stay available but no
        // stray whitespace silently becomes part of someone's password.
        foreach (char c in value)
            if (c is < '!' or > '~') return "Use letters, numbers and symbols. No spaces.";
        return null;
    }

    public static string? ValidateEmail(string value)
    {
        // Unlike the other validators, an all-whitespace value counts as empty here.
        if (string.IsNullOrWhiteSpace(value)) return "Enter your email.";
        if (value.Length > EmailMax)          return $"Email must be at most {EmailMax} characters.";
        if (!EmailShape().IsMatch(value))     return "That does not look like an email address.";
        return null;
    }

    /// <summary>All problems at once, so the launcher can show them together rather than one at a time.</summary>
    public static IReadOnlyList<string> ValidateAll(string username, string password, string email)
    {
        // Capacity three, one slot per field at most.
        List<string> errors = new(3);
        if (ValidateUsername(username) is { } u) errors.Add(u);
        if (ValidatePassword(password) is { } p) errors.Add(p);
        if (ValidateEmail(email)       is { } e) errors.Add(e);
        return errors;
    }
}
