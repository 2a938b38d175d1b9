namespace Mirage.Core.Runtime;

/// <summary>
/// Tell "the renderer did not come up, so the game never reached its window" apart from
/// an ordinary failure. A log tail with a display-driver fatal text and no renderer
/// banner points at the graphics driver rather than at the game.
/// </summary>
public static class NewClientHealth
{
    public const string MicrosoftDriverPage =
        "https://support.microsoft.com/windows/update-drivers-through-device-manager-in-windows-ec62f46c-ff14-c91d-eead-d7126dc1f7b6";

    public static Verdict Judge(IEnumerable<string> logTail)
    {
        // The tail is enumerated twice, so a lazy sequence is materialised once.
        var lines = logTail as IReadOnlyCollection<string> ?? logTail.ToList();
        // A renderer banner wins even if a fatal text also appears. The match is ordinal and
        // case-sensitive.
        if (lines.Any(l => RendererUp.Any(u => l.Contains(u, StringComparison.Ordinal))))
            return Verdict.Ran;
        // Without a fatal text the failure counts as ordinary, so an empty tail is Ran.
        if (!lines.Any(l => FatalTexts.Any(t => l.Contains(t, StringComparison.OrdinalIgnoreCase))))
            return Verdict.Ran;
        return Verdict.RendererFailed;
    }

    /// <summary>Banners written once the renderer has come up.</summary>
    public static readonly string[] RendererUp =
        ["[gpu] adapter ", "- Compatibility - Using Device:"];
    /// <summary>Texts written when no window can be created for want of a working
    /// graphics driver.</summary>
    public static readonly string[] FatalTexts =
        ["Failed to create ANGLE OpenGL window", "Failed to create native OpenGL window",
         "Could not initialize ANGLE OpenGL",
         "Unable to create DisplayServer, all display drivers failed",
         "consider updating your video card drivers"];

    /// <summary>One adapter naming one maker gets that maker's download page; anything
    /// else — several makers, or a name we do not recognise — gets Microsoft's driver
    /// guide, which is true whatever the hardware is.</summary>
    public static string DriverPage(IEnumerable<string> adapterNames)
    {
        // Unrecognised adapters drop out and the same maker counts once. ["NVIDIA X", "Intel Y"]
        // gives two pages and so the Microsoft page; ["Intel Y", "Foo"] gives Intel's page.
        var pages = adapterNames.Select(VendorPage).Where(p => p is not null).Distinct().ToList();
        return pages.Count == 1 ? pages[0]! : MicrosoftDriverPage;
    }

    private static string? VendorPage(string adapter)
    {
        // Order matters: a name with both NVIDIA and Intel gets NVIDIA's page.
        if (adapter.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
            return "https://www.nvidia.com/Download/index.aspx";
        // "ATI " is a case-sensitive prefix with a space, unlike the other checks.
        if (adapter.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || adapter.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            || adapter.StartsWith("ATI ", StringComparison.Ordinal))
            return "https://www.amd.com/en/support/download/drivers.html";
        if (adapter.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            return "https://www.intel.com/content/www/us/en/support/detect.html";
        return null;
    }

    public enum Verdict
    {
        Ran,
        RendererFailed,
        /// <summary>The log could not be read, so nothing can be said.</summary>
        Inconclusive,
        /// <summary>The game came up without its portrait art. No rule here gives this verdict
        /// yet; the launcher names it where it reports a run.</summary>
        PortraitGap,
    }
}
