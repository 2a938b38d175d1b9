using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Mirage.Core.Attestation;

namespace Mirage.Core.Net;

/// IP ranges the admin tool may ban. Loopback, RFC1918, link-local, CGNAT and their IPv6
/// counterparts can never be banned — one wrong click would otherwise lock the admin out of the house.
public static class BanRules
{
    public readonly record struct Entry(IPAddress Network, int Prefix, string Text);

    // Everything this tool must never be able to refuse, as network + prefix.
    private static readonly (string Ip, int Prefix)[] Protected =
    [
        ("0.0.0.0", 8), ("10.0.0.0", 8), ("100.64.0.0", 10), ("127.0.0.0", 8), ("169.254.0.0", 16),
        ("172.16.0.0", 12), ("192.168.0.0", 16),
        ("::", 128), ("::1", 128), ("fc00::", 7), ("fe80::", 10)
    ];

    /// <summary>
    /// The plain form refuses IPv4 ranges wider than /16 and IPv6 ranges wider than /32.
    /// </summary>
    public static bool TryParseEntry(string text, out Entry entry, out string problem) =>
        TryParseEntry(text, out entry, out problem, 16, 32);

    /// <summary>
    /// Parse one `ip` or `ip/prefix` line, refusing anything the tool must never cover. The
    /// <paramref name="minPrefixV4"/>/<paramref name="minPrefixV6"/> floors refuse a wider range;
    /// the protected ranges stay refused regardless of floor.
    /// </summary>
    public static bool TryParseEntry(string text, out Entry entry, out string problem,
        int minPrefixV4, int minPrefixV6)
    {
        entry = default;
        problem = "";
        text = (text ?? "").Trim();
        if (text.Length == 0) { problem = "empty"; return false; }
        int slash = text.IndexOf('/');
        string ipPart = slash >= 0 ? text[..slash].Trim() : text;
        // A scoped address such as "fe80::1%3" parses, but a zone index has no place in a ban
        // entry, so it is refused.
        if (!IPAddress.TryParse(ipPart, out var ip) || ipPart.Contains('%'))
        {
            problem = "not an IP address";
            return false;
        }
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        bool v4 = ip.AddressFamily == AddressFamily.InterNetwork;
        int max = v4 ? 32 : 128;
        int prefix;
        if (slash >= 0)
        {
            // NumberStyles.None refuses signs and any other decoration, so "+24" and "-1" count as
            // bad prefixes.
            if (!int.TryParse(text[(slash + 1)..].Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out prefix) || prefix < 0 || prefix > max)
            {
                problem = "bad prefix length";
                return false;
            }
        }
        else prefix = v4 ? 32 : 64; // a bare address is one host, not everything downstream of it
        // The floor is checked before the protected ranges, so a too-wide entry reports the floor
        // as its problem.
        if (prefix < (v4 ? minPrefixV4 : minPrefixV6))
        {
            problem = v4 ? $"network wider than /{minPrefixV4}" : $"network wider than /{minPrefixV6}";
            return false;
        }
        var network = Mask(ip, prefix);
        if (OverlapsProtected(network, prefix))
        {
            problem = "loopback, private or Tailscale range (never banned)";
            return false;
        }
        // A single host is shown bare and anything wider as network/prefix, so duplicates read the
        // same.
        entry = new Entry(network, prefix, prefix == max ? network.ToString() : $"{network}/{prefix}");
        return true;
    }

    /// A `hw:<id>` line: one PC's 32-hex id, banned wherever it appears.
    public static bool TryParseHardware(string text, out string normalized, out string problem)
    {
        normalized = "";
        problem = "";
        string t = (text ?? "").Trim();
        // "hw:" and "mg:" both parse. HardwareClaims.Clean enforces the exact 32-hex shape.
        if (t.Length < 3 || t[2] != ':' ||
            !(t.StartsWith("hw", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("mg", StringComparison.OrdinalIgnoreCase)))
        { problem = "not a hw: / mg: entry"; return false; }
        string id = HardwareClaims.Clean(t[3..]);
        if (id.Length == 0) { problem = "a PC id is exactly 32 hex characters"; return false; }
        // Lowercase the scheme so the same id always reads the same way.
        normalized = t[..2].ToLowerInvariant() + ":" + id;
        return true;
    }

    /// <summary>
    /// Lines of this shape go to the hardware parser even when malformed, so they report a PC-id
    /// problem instead of "not an IP address".
    /// </summary>
    public static bool IsHardwareText(string text)
    {
        string t = (text ?? "").TrimStart();
        return t.Length >= 3 && t[2] == ':' &&
            (t.StartsWith("hw", StringComparison.OrdinalIgnoreCase) ||
             t.StartsWith("mg", StringComparison.OrdinalIgnoreCase));
    }

    /// Parse the ban-list file. `#` starts a comment. Returns the good entries, the problems that
    /// were skipped (so one bad line cannot silently disable the rest), and the hardware ids.
    public static Entry[] Parse(IEnumerable<string> lines, out string[] problems) =>
        Parse(lines, out problems, out _);

    public static Entry[] Parse(IEnumerable<string> lines, out string[] problems,
        out HashSet<string> hardware) =>
        Parse(lines, out problems, out hardware, 16, 32);

    public static Entry[] Parse(IEnumerable<string> lines, out string[] problems,
        out HashSet<string> hardware, int minPrefixV4, int minPrefixV6)
    {
        var entries = new List<Entry>();
        hardware = new HashSet<string>(StringComparer.Ordinal);
        var bad = new List<string>();
        int n = 0;
        // Every line is counted, blank and comment lines too, so the numbers in problems match the
        // file.
        foreach (var raw in lines)
        {
            n++;
            int hash = raw.IndexOf('#');
            string body = (hash >= 0 ? raw[..hash] : raw).Trim();
            if (body.Length == 0) continue;
            if (IsHardwareText(body))
            {
                // Repeated ids collapse in the set; repeated address entries are all kept.
                if (TryParseHardware(body, out var id, out var why)) hardware.Add(id);
                else bad.Add($"line {n}: {why}");
                continue;
            }
            if (TryParseEntry(body, out var e, out var problem, minPrefixV4, minPrefixV6)) entries.Add(e);
            else bad.Add($"line {n}: {problem}");
        }
        problems = [.. bad];
        return [.. entries];
    }

    /// Whether <paramref name="ip"/> falls inside the entry's network.
    public static bool Contains(Entry e, IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily != e.Network.AddressFamily) return false;
        return Mask(ip, e.Prefix).Equals(e.Network);
    }

    // The network of <paramref name="ip"/> under <paramref name="prefix"/>.
    private static IPAddress Mask(IPAddress ip, int prefix)
    {
        var b = ip.GetAddressBytes();
        for (int i = 0; i < b.Length; i++)
        {
            // Each byte keeps up to 8 of the remaining prefix bits. With /20, byte 2 keeps 20 - 16
            // = 4 bits: 0xFF << 4 truncated to a byte is 0xF0, and bytes 3 onward keep 0.
            int keep = Math.Clamp(prefix - i * 8, 0, 8);
            b[i] &= (byte)(keep == 0 ? 0 : 0xFF << (8 - keep));
        }
        return new IPAddress(b);
    }

    private static bool OverlapsProtected(IPAddress network, int prefix)
    {
        foreach (var (ip, p) in Protected)
        {
            var pip = IPAddress.Parse(ip);
            if (pip.AddressFamily != network.AddressFamily) continue;
            // Two networks overlap exactly when they agree on the shorter of the two prefixes.
            // This refuses a range inside a protected one and one that contains it.
            int common = Math.Min(prefix, p);
            if (Mask(network, common).Equals(Mask(pip, common))) return true;
        }
        return false;
    }
}
