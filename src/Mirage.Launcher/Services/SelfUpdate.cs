using System.Diagnostics;
using Mirage.Core.Patching;

namespace Mirage.Launcher.Services;

/// <summary>
/// [SU] تحديث المشغل نفسه: نسخة مجهزة Mirage.Launcher.new بجانبه، موقعة في Mirage.Launcher.new.sig.
/// لا تُطبَّق إلا إن طابق توقيعها أحد مفاتيح المشغل المدمجة.
/// </summary>
public static class SelfUpdate
{
    public const string StagedName = "Mirage.Launcher.new";
    public const string SignatureName = StagedName + ".sig";
    /// <summary>The purpose the update is signed for, so no manifest signature can stand in for it.</summary>
    public const string SignatureContext = "mirage-launcher-update\n";

    public static bool ApplyIfStaged()
    {
        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self)) return false;
        var dir = Path.GetDirectoryName(self)!;
        var staged = Path.Combine(dir, StagedName);
        var sigPath = Path.Combine(dir, SignatureName);
        if (!File.Exists(staged)) return false;
        try
        {
            var bytes = File.ReadAllBytes(staged);
            if (!File.Exists(sigPath)
                || !ManifestSigner.Verify(bytes, File.ReadAllText(sigPath), BuiltIn.ManifestPublicKeyPems, SignatureContext))
            {
                AppLog.Write("[SU-10]");
                TryDelete(staged);
                TryDelete(sigPath);
                return false;
            }
            var old = self + ".old";
            TryDelete(old);
            File.Move(self, old);
            try { File.Move(staged, self); }
            catch
            {
                File.Move(old, self);
                throw;
            }
            TryDelete(sigPath);
            Process.Start(new ProcessStartInfo(self, "--self-updated") { UseShellExecute = false, WorkingDirectory = dir });
            AppLog.Write("[SU-11]");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Write("[SU-12]", ex);
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
