namespace Mirage.Core.Net;

/// <summary>
/// The whitelist is the same rule set as the blacklist, with a CIDR floor so a
/// single entry cannot open a huge block. Thin aliases — the parser and model
/// are BanRules's, because a second copy is what makes copies drift.
/// </summary>
public static class WhitelistRules
{
    /// <summary>
    /// These are passed to BanRules as the shortest prefix allowed. A /24 covers at most 256 IPv4
    /// addresses.
    /// </summary>
    public const int MinPrefixV4 = 24;
    public const int MinPrefixV6 = 48;

    public static bool TryParseEntry(string text, out BanRules.Entry entry, out string problem)
        => BanRules.TryParseEntry(text, out entry, out problem, MinPrefixV4, MinPrefixV6);

    /// <summary>
    /// Hardware ids get no floor. They are parsed exactly as the blacklist parses them.
    /// </summary>
    public static bool TryParseHardware(string text, out string normalized, out string problem)
        => BanRules.TryParseHardware(text, out normalized, out problem);

    public static bool IsHardwareText(string text) => BanRules.IsHardwareText(text);

    public static BanRules.Entry[] Parse(IEnumerable<string> lines, out string[] problems, out HashSet<string> hardware)
        => BanRules.Parse(lines, out problems, out hardware, MinPrefixV4, MinPrefixV6);
}
