using Mirage.Core.Patching;
using Mirage.Integrity;

namespace Mirage.Launcher.Services;

/// <summary>
/// [SL-10] فحص العميل الجديد بلا واجهة ولا تنزيل: يوثّق البيان بقواعد الشرائح (أو بقواعد العميل الحالي مع main)،
/// ويخطط مقابل المجلد، ويكتب ما وجده في selftest_slice.txt.
/// </summary>
public static class SliceSelfTest
{
    public static void Run(string manifestPath, string signaturePath, string clientDirectory, string outDir, bool main)
    {
        var lines = new List<string>();
        try
        {
            var cfg = LauncherConfig.Load();
            var bytes = File.ReadAllBytes(manifestPath);
            var sig = File.ReadAllText(signaturePath);
            PatchManifest manifest;
            if (main)
            {
                // The main path verifies without a context string and then parses. The slice path
                // leaves both to SlicePass.Trust with NewClient.Versions().Read().
                if (!ManifestSigner.Verify(bytes, sig, cfg.ManifestPublicKeyPems)) throw new System.Security.SecurityException("signature");
                manifest = PatchManifest.FromBytes(bytes);
            }
            else
                manifest = SlicePass.Trust(bytes, sig, cfg.ManifestPublicKeyPems, NewClient.Versions().Read());
            lines.Add("trusted: " + manifest.Version);

            // For a slice manifest, only its own entries marked checked count, with paths matched
            // without case.
            Func<string, bool> isChecked = main
                ? CheckedFiles.IsChecked
                : manifest.Files.Where(SliceManifest.IsChecked).Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase).Contains;
            // Blocks on the plan with no progress reporter and no cancellation.
            var plan = PatchPlanner.PlanAsync(manifest, clientDirectory, Hashing.Sha256FileAsync, null, default,
                isChecked, InstalledFiles.Load(clientDirectory)).GetAwaiter().GetResult();
            lines.Add($"files: {plan.TotalFiles}, hashed: {plan.HashedFiles}, to download: {plan.ToDownload.Count} ({plan.BytesToDownload} bytes)");
            lines.AddRange(plan.ToDownload.Select(f => "download: " + f.Path));
            foreach (var piece in manifest.Files.Where(SliceManifest.IsUnpacked))
                lines.Add($"piece {piece.Path}: " + (PieceExtractor.IsInstalled(clientDirectory, piece) ? "installed" : "not installed"));
        }
        catch (Exception ex) { lines.Add("error: " + ex.GetType().Name + ": " + ex.Message); }
        // Reached after success or failure, so the file always gets the lines gathered so far,
        // with any error line last.
        try
        {
            Directory.CreateDirectory(outDir);
            File.WriteAllLines(Path.Combine(outDir, "selftest_slice.txt"), lines);
        }
        catch { }
    }
}
