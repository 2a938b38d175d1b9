namespace Mirage.Core.Accounts;

/// <summary>Which accounts the server has allowed the new client.</summary>
public static class NewClientAccess
{
    /// <summary>
    /// The accounts last reported as allowed, compared without case; as text one account a line.
    /// </summary>
    public sealed class AccessList
    {
        private readonly SortedSet<string> _allowed = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads what <see cref="ToText"/> wrote; null or blank text is an empty list.</summary>
        public static AccessList FromText(string? text)
        {
            var list = new AccessList();
            foreach (var line in (text ?? "").Split('\n'))
                if (line.Trim() is { Length: > 0 } account) list._allowed.Add(account);
            return list;
        }

        public string ToText() => string.Concat(_allowed.Select(a => a + "\n"));

        public bool Allowed(string? account) => !string.IsNullOrWhiteSpace(account) && _allowed.Contains(account.Trim());

        /// <summary>Records what the server said for the account; true when that changed the list.</summary>
        public bool Record(string account, bool allowed)
        {
            if (string.IsNullOrWhiteSpace(account)) return false;
            return allowed ? _allowed.Add(account.Trim()) : _allowed.Remove(account.Trim());
        }
    }
}
