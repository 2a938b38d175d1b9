using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Mirage.Core.Crash;

/// <summary>
/// Desktop crash report, v1. Sent as JSON after the "K &lt;token|-&gt;\n" line
/// (see CrashReportWire). Normalized() scrubs and caps every field.
/// </summary>
public sealed class CrashReport
{
    public int V { get; set; } = CurrentVersion;
    public string InstallId { get; set; } = "";
    public string Launcher { get; set; } = "";
    public string Client { get; set; } = "";
    public string Mode { get; set; } = "";
    public string ExitCode { get; set; } = "";
    public string Os { get; set; } = "";
    public string Cpu { get; set; } = "";
    public string Gpu { get; set; } = "";
    public string Driver { get; set; } = "";
    public List<string> HookLines { get; set; } = new List<string>();
    public List<string> LauncherLog { get; set; } = new List<string>();
    public List<string> EacLog { get; set; } = new List<string>();

    /// <summary>
    /// Builds a new instance and leaves this one unchanged, so the same call can be repeated
    /// safely. Numbers are clamped; for example RunSeconds is capped at 315360000, which is ten
    /// years.
    /// </summary>
    public CrashReport Normalized() => new CrashReport
    {
        V = CurrentVersion, InstallId = Sanitise(InstallId, 40), Launcher = Sanitise(Launcher, 32), Client = Sanitise(Client, 32), Mode = Sanitise(Mode, 8), ExitCode = Sanitise(ExitCode, 12), RunSeconds = Math.Clamp(RunSeconds, 0, 315360000), Os = Sanitise(Os, 120), Cpu = Sanitise(Cpu, 120), Gpu = Sanitise(Gpu, 120), Driver = Sanitise(Driver, 60), RamMb = Math.Clamp(RamMb, 0, 4000000), EacMode = Math.Clamp(EacMode, 0, 9), Test = Test, HookLines = ScrubLines(HookLines), LauncherLog = ScrubLines(LauncherLog), EacLog = ScrubLines(EacLog),
    };

    internal static string Sanitise(string? s, int max)
    {
        string scrubbed = Scrub(s);
        // Scrub already caps at MaxLineLength, so this second cut applies the per-field limit.
        return scrubbed.Length <= max ? scrubbed : scrubbed[..max];
    }

    /// Serializes the report with camelCase keys.
    public string ToJson(bool pretty = false) => JsonSerializer.Serialize(this, pretty ? JsonPretty : Json);

    public static CrashReport? FromJson(string json)
    {
        // Deserialize returns null for the JSON literal null, and that null passes through here.
        try { return JsonSerializer.Deserialize<CrashReport>(json, Json)?.Normalized(); }
        catch (JsonException) { return null; }
    }

    /// False for a clean exit and for the launcher's own end codes; true for
    /// NTSTATUS error codes and for breakpoint/single-step exits.
    public static bool IsCrashExit(uint exitCode)
    {
        // The launcher's own end codes are checked first because 0xFFFFFFFF would otherwise match
        // the >= 0xC0000000 range.
        if (exitCode is 0 or 0xD0D0DEAD or 0xEAC00001 or uint.MaxValue) return false;
        return exitCode >= 0xC0000000 || exitCode is 0x80000003 or 0x80000004;
    }

    public static string FormatExit(uint exitCode) => "0x" + exitCode.ToString("X8", CultureInfo.InvariantCulture);

    /// True when the last hang episode the hook reported never got its end line.
    public static bool EndedFrozen(IEnumerable<string> hookLines)
    {
        int lastHang = 0;
        int lastHangEnd = 0;
        foreach (string line in hookLines)
        {
            Match hang = Regex.Match(line, @"^\[BT-HANG\] n=\d+ episode=(\d+)");
            if (hang.Success)
            {
                // Episode numbers are compared as maxima, so lines that arrive out of order do not
                // matter.
                lastHang = Math.Max(lastHang, int.Parse(hang.Groups[1].Value, CultureInfo.InvariantCulture));
            }
            else
            {
                Match end = Regex.Match(line, @"^\[BT-HANG-END\] episode=(\d+)");
                if (end.Success)
                    lastHangEnd = Math.Max(lastHangEnd, int.Parse(end.Groups[1].Value, CultureInfo.InvariantCulture));
            }
        }
        // Zero means no hang was seen at all; an end line with an equal or higher episode number
        // counts as closing it.
        return lastHang > 0 && lastHang > lastHangEnd;
    }

    public static bool IsOwnEnd(uint exitCode) => exitCode is 0xD0D0DEAD or 0xEAC00001 or uint.MaxValue;

    /// Exit code, faulting module and up to three stack frames from the
    /// hook's last named-crash line.
    public string Signature()
    {
        string? named = HookLines.LastOrDefault(l => l.StartsWith("[BT-CRASH-NAMED]", StringComparison.Ordinal));
        if (named is null) return ExitCode + "|no-hook-line";
        Match m = Regex.Match(named, @"module=(\S+) stack=(\S*)");
        if (!m.Success) return ExitCode + "|unparsed";
        // Only the first three frames go into the signature, so changes deeper in the stack keep
        // the same signature.
        IEnumerable<string> frames = m.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries).Take(3).Select(NormalizeFrame);
        return $"{ExitCode}|{NormalizeFrame(m.Groups[1].Value)}|{string.Join('|', frames)}";
    }

    public string SignatureHash() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Signature())), 0, 6).ToLowerInvariant();

    /// <summary>
    /// Per-run executable names are collapsed to "game" so the same crash gets the same signature
    /// across runs.
    /// </summary>
    static string NormalizeFrame(string f) =>
        Regex.Replace(f, @"^mirage-run-[0-9a-fA-F]+\.(exe|bin)", "game", RegexOptions.IgnoreCase);

    /// Windows user folder names collapsed to <user>, control characters
    /// (tab excepted) rewritten to spaces, capped at MaxLineLength and
    /// trimmed at the end.
    public static string Scrub(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Only the folder name directly after Users is replaced, spaces and all, up to the next
        // separator; the drive and separators are kept by $1.
        string t = UserPath.Replace(s, "$1<user>");
        var sb = new StringBuilder(Math.Min(t.Length, MaxLineLength));
        foreach (char c in t)
        {
            // The cap is applied after path replacement, so an expanded "<user>" cannot push a
            // line past MaxLineLength.
            if (sb.Length >= MaxLineLength) break;
            sb.Append(c is '\t' or >= (char)0x20 and not (char)0x7F ? c : ' ');
        }
        return sb.ToString().TrimEnd();
    }

    static List<string> ScrubLines(List<string>? lines)
    {
        var kept = new List<string>();
        if (lines is null) return kept;
        foreach (string line in lines)
        {
            if (kept.Count >= MaxLines) break;
            string t = Scrub(line);
            // Lines that are empty after scrubbing are dropped and do not count toward MaxLines.
            if (t.Length > 0) kept.Add(t);
        }
        return kept;
    }

    public const int CurrentVersion = 1;
    public const int MaxLines = 60;
    public const int MaxLineLength = 900;
    public const int MaxBodyBytes = 98304;
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        // Keep `<` and similar characters unescaped in the output.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    static readonly JsonSerializerOptions JsonPretty = new JsonSerializerOptions(Json) { WriteIndented = true };
    static readonly Regex UserPath =
        new Regex(
            @"(?i)([A-Z]:[\\/]+Users[\\/]+)[^\\/""'<>|:*?\x00-\x1F]+",
            RegexOptions.Compiled);

    public long RunSeconds { get; set; }
    public int RamMb { get; set; }
    public int EacMode { get; set; }
    public bool Test { get; set; }
}
