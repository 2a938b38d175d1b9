using Mirage.Core.Runtime;

namespace Mirage.Launcher.Services;

/// <summary>
/// [FX] وضع المؤثرات المخففة: يُحفظ الاختيار لكل مستخدم، وتُنقل ملفات القائمة المنشورة مع التحديث (reduced-effects.txt في مجلد العميل)
/// جانبا وتُعاد. قبل التحديث تُعاد كلها ليفحص المحدّث الملفات الحقيقية.
/// </summary>
public static class EffectsSwitch
{
    public const string ListFile = "reduced-effects.txt";

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage", "reduce-effects.txt");

    public static bool Load()
    {
        try { return File.Exists(FilePath) && string.Equals(File.ReadAllText(FilePath).Trim(), "on", StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) { AppLog.Write("[FX-01]", e); return false; }
    }

    public static void Save(bool on)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, on ? "on" : "off");
        }
        catch (Exception e) { AppLog.Write("[FX-01]", e); }
    }

    /// <summary>Puts every stored file back, so the patch pass sees the real client.</summary>
    public static void BeforePatch(string clientDirectory) => Report("[FX-02]", ReducedEffects.Restore(clientDirectory));

    public static void AfterPatch(string clientDirectory) => Settle(clientDirectory);

    /// <summary>Brings the files in line with the saved choice and the published list.</summary>
    public static void Settle(string clientDirectory)
    {
        try
        {
            var list = Path.Combine(clientDirectory, ListFile);
            if (Load() && File.Exists(list))
                Report("[FX-03]", ReducedEffects.Hide(clientDirectory, ReducedEffects.ParseList(File.ReadAllText(list))));
            else if (ReducedEffects.AnyHidden(clientDirectory))
                Report("[FX-02]", ReducedEffects.Restore(clientDirectory));
        }
        catch (Exception e) { AppLog.Write("[FX-05]", e); }
    }

    private static void Report(string code, ReducedEffects.Outcome o)
    {
        if (o.Moved + o.Failed > 0) AppLog.Write($"{code} moved={o.Moved} failed={o.Failed}");
    }
}

/// <summary>[FX] حد معدل الإطارات الذي اختاره اللاعب؛ 0 يعني بلا حد.</summary>
public static class FrameRateCap
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage", "frame-rate.txt");

    public static int Load()
    {
        try
        {
            return File.Exists(FilePath) && int.TryParse(File.ReadAllText(FilePath).Trim(), out int fps) && fps is >= 0 and <= 1000 ? fps : 0;
        }
        catch (Exception e) { AppLog.Write("[FX-04]", e); return 0; }
    }

    public static void Save(int fps)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, fps.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception e) { AppLog.Write("[FX-04]", e); }
    }
}
