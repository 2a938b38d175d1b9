namespace Mirage.Launcher.Services;

/// <summary>A signed-in account: its name, its device key (a bearer secret) and when it was last used.</summary>
public sealed record SavedAccount(string Account, string Key, DateTimeOffset LastUsed);

/// <summary>The accounts on this device and the selected one; names compare without case.</summary>
public sealed class SavedAccountList
{
    private readonly List<SavedAccount> _items = [];

    public IReadOnlyList<SavedAccount> Items => _items;
    public string? Selected { get; private set; }
    public SavedAccount? SelectedAccount => Selected is null ? null : Find(Selected);

    public SavedAccount? Find(string name) =>
        _items.FirstOrDefault(a => string.Equals(a.Account, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Selects a known account; true when the selection changed.</summary>
    public bool Select(string? name)
    {
        if (name is null || Find(name) is not { } account) return false;
        if (string.Equals(Selected, account.Account, StringComparison.Ordinal)) return false;
        Selected = account.Account;
        return true;
    }

    /// <summary>Removes the account and returns its key; the next most recent account is selected.</summary>
    public string? Remove(string name)
    {
        if (Find(name) is not { } account) return null;
        _items.Remove(account);
        if (string.Equals(Selected, account.Account, StringComparison.OrdinalIgnoreCase))
            Selected = _items.MaxBy(a => a.LastUsed)?.Account;
        return account.Key;
    }

    /// <summary>Adds or replaces the account and selects it; returns the key it replaced, if another.</summary>
    public string? Upsert(string name, string key, DateTimeOffset when)
    {
        var old = Find(name);
        if (old is not null) _items.Remove(old);
        _items.Add(new SavedAccount(name, key, when));
        Selected = name;
        return old is not null && old.Key != key ? old.Key : null;
    }

    public void Touch(string name, DateTimeOffset when)
    {
        if (Find(name) is { } account)
            _items[_items.IndexOf(account)] = account with { LastUsed = when };
    }

    /// <summary>A copy without the named accounts, for saving.</summary>
    public SavedAccountList CopyWithout(IEnumerable<string> names)
    {
        var skip = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var copy = new SavedAccountList();
        copy._items.AddRange(_items.Where(a => !skip.Contains(a.Account)));
        copy.Selected = Selected is not null && !skip.Contains(Selected) ? Selected : null;
        return copy;
    }
}
