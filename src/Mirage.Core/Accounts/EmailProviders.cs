namespace Mirage.Core.Accounts;

/// <summary>
/// Which email providers a registering account's address may be on.
/// Four families: Gmail, Outlook / Hotmail (with Live and MSN), iCloud and Yahoo.
/// Callers read <see cref="Default"/> unless they pass their own configured list.
///
/// Matching is on the *whole* email domain, not on a suffix: `gmail.com.evil.io`
/// must not pass. Regional domains such as `outlook.sa` / `outlook.fr` / `hotmail.fr`
/// are listed as themselves.
/// </summary>
public static class EmailProviders
{
    /// <summary>
    /// Keep these user-facing names in step with the four families listed in Default.
    /// </summary>
    public const string NamesEnglish = "Gmail, Outlook / Hotmail, iCloud or Yahoo";
    public const string NamesArabic = "جيميل أو آوتلوك أو هوتميل أو آي كلاود أو ياهو";

    /// <summary>
    /// Entries are lowercase with no leading @. IsAllowed compares domains ordinally against
    /// exactly this form.
    /// </summary>
    public static readonly IReadOnlyList<string> Default = new[]
    {
        // Gmail - includes the `googlemail.com` legacy host.
        "gmail.com", "googlemail.com",

        // Outlook / Hotmail / Live / MSN - with their regional forms.
        "outlook.com", "hotmail.com", "live.com", "msn.com", "windowslive.com",
        "outlook.sa", "outlook.fr", "outlook.de", "outlook.es", "outlook.it",
        "outlook.co.uk", "hotmail.fr", "hotmail.co.uk", "hotmail.de",
        "hotmail.es", "hotmail.it", "live.fr", "live.co.uk", "live.de",
        "live.it",

        // iCloud / Apple `@me.com` / legacy `@mac.com`.
        "icloud.com", "me.com", "mac.com",

        // Yahoo - including the regional forms.
        "yahoo.com", "ymail.com", "rocketmail.com",
        "yahoo.fr", "yahoo.co.uk", "yahoo.de", "yahoo.es", "yahoo.it",
    };

    /// <summary>
    /// The domain part of `address` (`Alice@Yahoo.COM` → `yahoo.com`), or null if
    /// the string is not an address.
    ///
    /// Requires exactly one `@`, a non-empty local part and a non-empty text after
    /// the `@`. Trailing dots are trimmed from the domain.
    /// </summary>
    public static string? DomainOf(string address)
    {
        string value = (address ?? "").Trim();
        int at = value.IndexOf('@');
        // at <= 0 rejects a missing @ (-1) and an empty local part (0). The LastIndexOf check
        // rejects `a@b@c`, and the last test rejects `bob@`.
        if (at <= 0 || at != value.LastIndexOf('@') || at == value.Length - 1)
        {
            return null;
        }
        return value[(at + 1)..].TrimEnd('.').ToLowerInvariant();
    }

    /// <summary>
    /// `IsAllowed("Alice@Gmail.com")` is true. Case-insensitive whole-domain
    /// match. A null or empty `configured` falls back to `EmailProviders.Default`.
    /// </summary>
    public static bool IsAllowed(string address, IEnumerable<string>? configured = null)
    {
        string? domain = DomainOf(address);
        if (domain is null) return false;

        // Configured entries are normalised like DomainOf output: trimmed, a leading @ dropped and
        // lowercased. Blank entries are discarded.
        var list = (configured is null)
            ? null
            : configured.Select(d => (d ?? "").Trim().TrimStart('@').ToLowerInvariant())
                        .Where(d => d.Length > 0)
                        .ToList();

        // A list that is empty after normalisation falls back to Default instead of rejecting
        // every address.
        IReadOnlyList<string> allowed = (list is { Count: > 0 }) ? list : Default;
        // Ordinal matching is enough because both sides are already lowercased with the invariant
        // culture.
        return allowed.Contains(domain, StringComparer.Ordinal);
    }
}
