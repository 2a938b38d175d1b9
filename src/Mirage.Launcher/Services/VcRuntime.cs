using System.Diagnostics;
using Mirage.Core.Runtime;

namespace Mirage.Launcher.Services;

/// <summary>[VR] مكتبة Visual C++ (32 بت) التي تحتاجها الحماية من الغش: تُفحص وتُثبَّت من الحزمة المرفقة مع العميل.</summary>
public static class VcRuntime
{
    private static string MarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage", "vcruntime-offered.txt");

    private static string SystemX86 => Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

    private static VcRuntimeSetup Setup(string clientDirectory, string? systemDirectory = null) =>
        new(systemDirectory ?? SystemX86, Path.Combine(clientDirectory, VcRuntimeRules.InstallerFileName), MarkerPath, ReadVersion);

    /// <summary>A file's version from its version resource; null when the file is missing or has none.</summary>
    private static Version? ReadVersion(string path)
    {
        if (!File.Exists(path)) return null;
        var info = FileVersionInfo.GetVersionInfo(path);
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }

    public static async Task<VcRuntimeResult> EnsureAsync(string clientDirectory, Action? onInstalling, CancellationToken ct)
    {
        var result = await Setup(clientDirectory).EnsureAsync(onInstalling, ct).ConfigureAwait(false);
        AppLog.Write($"[VR-01] {result.Outcome} {result.ExitCode}");
        return result;
    }

    /// <summary>[VR-09] The same decision without installing: writes selftest_vcruntime.txt in <paramref name="outDir"/>.</summary>
    public static void SelfTest(string outDir, string clientDirectory, string? systemDirectory)
    {
        var lines = new List<string>();
        try
        {
            var system = systemDirectory ?? SystemX86;
            var vc = ReadVersion(Path.Combine(system, VcRuntimeRules.Files[0]));
            var cp = ReadVersion(Path.Combine(system, VcRuntimeRules.Files[1]));
            var bundled = ReadVersion(Path.Combine(clientDirectory, VcRuntimeRules.InstallerFileName));
            lines.Add($"{VcRuntimeRules.Files[0]}: {vc?.ToString() ?? "missing"}");
            lines.Add($"{VcRuntimeRules.Files[1]}: {cp?.ToString() ?? "missing"}");
            lines.Add($"{VcRuntimeRules.InstallerFileName}: {bundled?.ToString() ?? "missing"}");
            lines.Add("decision: " + VcRuntimeRules.Decide(vc, cp, bundled));
        }
        catch (Exception ex) { lines.Add("error: " + ex.GetType().Name); }
        try
        {
            Directory.CreateDirectory(outDir);
            File.WriteAllLines(Path.Combine(outDir, "selftest_vcruntime.txt"), lines);
        }
        catch { }
    }
}
