/*
 * Decides when a game exit deserves a crash report, gathers it, sends it to the server and queues
 * it on disk if sending fails. OnGameExited and OnNewClientExited choose from the exit code and,
 * for non-crash codes, from Windows event log entries or the hook log. They then call Build to
 * collect machine data and log tails and post the report through SendAsync. After that they either
 * notify the player through Tell or store the report with SavePending. RetryPendingAsync drains
 * the queue oldest first. Sends run synchronously, so both exit handlers block their caller until
 * the network call ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Mirage.Core.Crash;
using Microsoft.Win32;

namespace Mirage.Launcher.Services;

/// <summary>
/// جسر المشغل للتقارير: يجمع بيانات العطل من جهاز اللاعب، يرسلها للسيرفر،
/// وإن تعذر الإرسال يحفظها ليرسلها عند الفتح القادم.
/// </summary>
public static class CrashReporter
{
    /// <summary>
    /// Hook log file name inside the client directory; every hook-log helper combines it with the
    /// directory it is given.
    /// </summary>
    private const string HookCrashLog = "mirage-hook-crash.log";
    /// <summary>
    /// Queue cap: SavePending keeps at most this many files and RetryPendingAsync sends at most
    /// this many per call.
    /// </summary>
    private const int MaxPending = 10;

    /// <summary>النافذة المعروضة للاعب. إن لم تُضبط تُعرض رسالة نظام.</summary>
    public static Func<string, string, string?, Task>? ShowNotice { get; set; }

    /// <summary>إصدار اللعبة المتحقّق منه في المشغل، يُحقن قبل الجمع.</summary>
    public static string ClientVersion { get; set; } = "";
    /// <summary>
    /// Cache for LauncherBuild: null until first computed, empty string if hashing failed.
    /// </summary>
    private static string? _launcherBuild;

    /// <summary>
    /// Queue folder for unsent reports, one JSON file per report.
    /// </summary>
    private static string PendingDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage", "crash-pending");

    /// <summary>حجم سجل الخطّاف الآن.</summary>
    public static long HookLogLength(string clientDirectory)
    {
        // Returns 0 when the file is missing or unreadable. The value can be passed as
        // hookLogOffset so ReadHookLines skips bytes already present.
        try
        {
            var p = Path.Combine(clientDirectory, HookCrashLog);
            return File.Exists(p) ? new FileInfo(p).Length : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// يحذف سجل الخطّاف ثم يتحقّق أنه غاب.
    /// </summary>
    public static bool RemoveHookLog(string clientDirectory)
    {
        try
        {
            var path = Path.Combine(clientDirectory, HookCrashLog);
            if (File.Exists(path))
                File.Delete(path);
            // Checks again instead of trusting Delete, so true means the log is really gone,
            // including when it never existed; any exception gives false.
            return !File.Exists(path);
        }
        catch { return false; }
    }

    private static List<string> ReadHookLines(string clientDirectory, long offset)
    {
        try
        {
            var path = Path.Combine(clientDirectory, HookCrashLog);
            if (!File.Exists(path))
                return [];
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (offset > fs.Length)
                offset = 0; // سجل أُعيد إنشاؤه
            // Reads from the offset but never more than the last 256 KB: a 1,048,576-byte file
            // with offset 100 starts at 786,432.
            var start = Math.Max(offset, fs.Length - 256 * 1024);
            fs.Seek(start, SeekOrigin.Begin);
            using var r = new StreamReader(fs, Encoding.UTF8);
            var lines = r.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
            // Only the last 60 non-empty lines are kept.
            return lines.Count > 60 ? lines.GetRange(lines.Count - 60, 60) : lines;
        }
        catch { return []; }
    }

    private static List<string> Tail(string? path, int count)
    {
        try
        {
            if (path is null || !File.Exists(path)) return [];
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Unlike ReadHookLines, this always reads the last 64 KB and returns the last count
            // non-empty lines. A null or missing path yields an empty list.
            fs.Seek(Math.Max(0, fs.Length - 64 * 1024), SeekOrigin.Begin);
            using var r = new StreamReader(fs, Encoding.UTF8);
            var lines = r.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
            return lines.Count > count ? lines.GetRange(lines.Count - count, count) : lines;
        }
        catch { return []; }
    }

    /// <summary>بصمة المشغل نفسه: يثبت في التقرير أيّ بناء شغّل اللاعب.</summary>
    private static string LauncherBuild()
    {
        if (_launcherBuild is not null) return _launcherBuild;
        try
        {
            using var fs = File.OpenRead(Environment.ProcessPath!);
            // Uses the first 6 bytes of the SHA-256 of the running executable, giving 12 lowercase
            // hex characters. A failure caches an empty string, so hashing is tried only once per
            // process.
            _launcherBuild = Convert.ToHexString(SHA256.HashData(fs), 0, 6).ToLowerInvariant();
        }
        catch { _launcherBuild = ""; }
        return _launcherBuild;
    }

    private static string RegistryString(RegistryKey root, string sub, string name)
    {
        // A missing key or value, or any registry error, yields an empty string, so callers test
        // Length rather than null.
        try { using var k = root.OpenSubKey(sub); return k?.GetValue(name)?.ToString()?.Trim() ?? ""; }
        catch { return ""; }
    }

    private static (string Name, string Driver) Graphics()
    {
        const string adapters = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        // Checks only subkeys 0000 to 0003 and returns the first adapter whose description is
        // non-empty, does not start with "Microsoft" and does not contain "Remote". If none
        // qualifies, both parts are empty.
        for (var i = 0; i < 4; i++)
        {
            var sub = adapters + @"\" + i.ToString("D4");
            var name = RegistryString(Registry.LocalMachine, sub, "DriverDesc");
            if (name.Length == 0 || name.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Remote", StringComparison.OrdinalIgnoreCase))
                continue;
            return (name, RegistryString(Registry.LocalMachine, sub, "DriverVersion"));
        }
        return ("", "");
    }

    /// <summary>مسار سجل EAC إن وُجد.</summary>
    private static string EasyAntiCheatLog()
    {
        try
        {
            // Looks under the folder returned for SpecialFolder.ApplicationData. An empty result
            // makes Tail return no lines.
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var path = Path.Combine(programData, "EasyAntiCheat", "anticheatlauncher.log");
            return File.Exists(path) ? path : "";
        }
        catch { return ""; }
    }

    public static CrashReport Build(LauncherConfig cfg, uint exitCode, TimeSpan ran, long hookLogOffset, int eacMode, bool test)
    {
        var (gpu, driver) = Graphics();
        // Cpu becomes the processor name, " x" and the logical processor count, for example "name
        // x8", or just "x8" when the registry has no name.
        var cpu = RegistryString(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        var report = new CrashReport
        {
            InstallId = EacSession.GetOrCreateInstallId() ?? "",
            Launcher = LauncherBuild(),
            Client = ClientVersion,
            Mode = GameModeStore.Load() == GameMode.PvP ? "pvp" : "pve",
            ExitCode = CrashReport.FormatExit(exitCode),
            RunSeconds = (long)ran.TotalSeconds,
            Os = System.Runtime.InteropServices.RuntimeInformation.OSDescription + " "
                 + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture,
            Cpu = (cpu.Length > 0 ? cpu + " x" : "x") + Environment.ProcessorCount,
            Gpu = gpu,
            Driver = driver,
            RamMb = (int)Math.Min(int.MaxValue, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)),
            EacMode = eacMode,
            Test = test,
            HookLines = ReadHookLines(cfg.ClientDirectory, hookLogOffset),
            LauncherLog = Tail(AppLog.Path, 40),
            EacLog = Tail(EasyAntiCheatLog(), 30),
        };
        // Normalized runs last, so every field set above passes through it before the report is
        // sent or saved.
        return report.Normalized();
    }

    /// <summary>يرسل التقرير إلى السيرفر ويعيد رقمه، أو <c>null</c> إن تعذّر الإرسال.</summary>
    public static async Task<string?> SendAsync(LauncherConfig cfg, string? sessionToken, CrashReport report, CancellationToken ct)
    {
        try
        {
            using var http = ApiClient.CreateHttpClient(cfg, TimeSpan.FromSeconds(20));
            http.BaseAddress = new Uri(cfg.ApiBaseUrl.TrimEnd('/') + "/");
            using var content = new StringContent(CrashReportWire.BuildRequest(sessionToken, report), Encoding.UTF8, "text/plain");
            using var response = await http.PostAsync("api/crash", content, ct).ConfigureAwait(false);
            // Any status other than 200 counts as a failed send, as does any exception, including
            // cancellation.
            if (response.StatusCode != HttpStatusCode.OK)
                return null;
            return CrashReportWire.ParseResponse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch { return null; }
    }

    public static string? OnGameExited(LauncherConfig cfg, uint exitCode, TimeSpan ran, long hookLogOffset, int eacMode, string? sessionToken, bool test = false, bool silent = false, string? gameExe = null)
    {
        List<string>? winCrash = null;
        // Non-crash exit codes are reported only with extra evidence: a Windows error event for
        // the game executable, or hook lines that CrashReport.EndedFrozen judges a freeze. Such
        // reports are forced silent, so the player sees no dialog.
        if (!CrashReport.IsCrashExit(exitCode))
        {
            if (CrashReport.IsOwnEnd(exitCode))
                return null; // ردّ المشغل المدروس = إغلاق متوقّع
            // The event log lookup can sleep up to 15 seconds between retries. It is skipped in
            // test runs and when no executable path is given.
            if (!test && !string.IsNullOrEmpty(gameExe))
                winCrash = WindowsCrashRecord(gameExe, ran);
            if (winCrash is { Count: > 0 })
                AppLog.Write("[CR-08]");
            else
            {
                // An exception while judging the hook lines counts as no evidence, so nothing is
                // reported.
                try { if (!CrashReport.EndedFrozen(ReadHookLines(cfg.ClientDirectory, hookLogOffset))) return null; }
                catch { return null; }
                AppLog.Write("[CR-07]");
            }
            silent = true;
        }
        try
        {
            AppLog.Write("[CR-01]");
            var report = Build(cfg, exitCode, ran, hookLogOffset, eacMode, test);
            if (winCrash is { Count: > 0 })
            {
                // Windows event lines go before the hook lines, and the report is normalized again
                // because HookLines changed after Build.
                report.HookLines = winCrash.Concat(report.HookLines).ToList();
                report = report.Normalized();
            }
            // Blocks the calling thread until the send finishes.
            var id = SendAsync(cfg, sessionToken, report, CancellationToken.None).GetAwaiter().GetResult();
            if (id is not null)
            {
                AppLog.Write("[CR-02]");
                if (!silent) Tell(exitCode, id);
                // After a successful send the queue is retried right away. Test runs neither retry
                // nor save, which leaves the queue untouched.
                if (!test)
                    RetryPendingAsync(cfg, sessionToken, CancellationToken.None).GetAwaiter().GetResult();
            }
            else
            {
                if (!test) SavePending(report);
                AppLog.Write("[CR-03]");
                if (!silent) Tell(exitCode, null);
            }
            // Returns the server's report id, or null when nothing was reported or the send
            // failed.
            return id;
        }
        catch (Exception ex)
        {
            AppLog.Write("[CR-06]", ex);
            return null;
        }
    }

    /// <summary>هل السطر من سجل العميل سطر خطأ يستحق الإرفاق بالتقرير؟</summary>
    internal static bool IsErrorLine(string line)
    {
        // Because && binds tighter than ||, the last three tests form one condition. A line like
        // "[12] fault at 0x0041" matches because it starts with "[", contains "] " and contains
        // "0x".
        return line.StartsWith("ERROR", StringComparison.Ordinal)
            || line.StartsWith("SCRIPT ERROR", StringComparison.Ordinal)
            || line.StartsWith("USER ERROR", StringComparison.Ordinal)
            || line.Contains("Exception", StringComparison.Ordinal)
            || line.TrimStart().StartsWith("at ", StringComparison.Ordinal)
            || line.Contains("CrashHandler", StringComparison.Ordinal)
            || line.StartsWith("[", StringComparison.Ordinal) && line.Contains("] ", StringComparison.Ordinal)
               && line.Contains("0x", StringComparison.Ordinal);
    }

    /// <summary>
    /// أدلة ويندوز على العملية ذاتها: أحداث Application Error وWindows Error Reporting
    /// منذ بدء اللعبة، مع إعادة المحاولة لأن السجل قد يتأخر.
    /// </summary>
    private static List<string> WindowsCrashRecord(string gameExe, TimeSpan ran)
    {
        var hit = new List<string>();
        try
        {
            var exe = Path.GetFileName(gameExe);
            // The time window is the run time plus two minutes in milliseconds, clamped to
            // int.MaxValue: a 30-second run queries the last 150,000 ms.
            var ms = (long)Math.Min(int.MaxValue, ran.TotalMilliseconds + 120_000);
            var query = "*[System[(Provider[@Name='Application Error'] or Provider[@Name='Windows Error Reporting']) "
                        + $"and TimeCreated[timediff(@SystemTime) <= {ms}]]]";
            // Up to six queries run 3 seconds apart, stopping at the first one that yields a
            // matching line.
            for (var attempt = 0; attempt < 6 && hit.Count == 0; attempt++)
            {
                if (attempt > 0) Thread.Sleep(3000);
                // Asks wevtutil for up to 12 matching Application-log events as text, newest
                // first.
                var psi = new System.Diagnostics.ProcessStartInfo("wevtutil.exe", $"qe Application /q:\"{query}\" /f:text /rd:true /c:12")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var p = System.Diagnostics.Process.Start(psi);
                if (p is null) break;
                // Output is read to the end before waiting, so a full output pipe cannot stall the
                // child. The wait is then capped at 10 seconds.
                var txt = p.StandardOutput.ReadToEnd();
                p.WaitForExit(10_000);
                // Output is split at each "Event[" marker. Only blocks that mention the
                // executable's file name, ignoring case, contribute lines.
                foreach (var block in txt.Split("Event[", StringSplitOptions.RemoveEmptyEntries))
                {
                    if (block.IndexOf(exe, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    foreach (var ln in block.Split('\n'))
                    {
                        var t = ln.Trim();
                        if (t.Length == 0 || t.StartsWith("Log Name", StringComparison.Ordinal)) continue;
                        // At most 24 lines in total, each cut to 220 characters and prefixed
                        // "[WER] ". Empty and "Log Name" lines are skipped.
                        if (hit.Count >= 24) break;
                        hit.Add("[WER] " + (t.Length > 220 ? t[..220] : t));
                    }
                    if (hit.Count >= 24) break;
                }
            }
        }
        catch { }
        // On any failure, whatever was collected so far is returned, possibly nothing.
        return hit;
    }

    public static string? OnNewClientExited(LauncherConfig cfg, uint exitCode, TimeSpan ran,
        string? sessionToken, string clientLog, GameMode mode, bool quiet = false)
    {
        // Unlike OnGameExited, only crash exit codes are reported, with no event log or freeze
        // checks.
        if (!CrashReport.IsCrashExit(exitCode))
            return null;
        try
        {
            AppLog.Write("[CR-01]");
            // long.MaxValue exceeds any file length, so ReadHookLines restarts at 0. Its lines are
            // replaced below anyway.
            long offset = long.MaxValue;
            var report = Build(cfg, exitCode, ran, offset, 0, false);
            report.Mode = mode == GameMode.PvP ? "nc-pvp" : "nc-pve";
            var lines = new List<string> { "[NC] new client MirageClient.exe" };
            lines.AddRange(WindowsCrashRecord("MirageClient.exe", ran));
            // Error lines from the last 400 client log lines fill the room left up to 60. A marker
            // plus 24 event lines leaves 35.
            lines.AddRange(Tail(clientLog, 400).Where(IsErrorLine)
                .TakeLast(60 - lines.Count));
            report.HookLines = lines;
            report = report.Normalized();
            var id = SendAsync(cfg, sessionToken, report, CancellationToken.None).GetAwaiter().GetResult();
            if (id is not null)
            {
                AppLog.Write("[CR-02]");
                if (!quiet) Tell(exitCode, id);
            }
            else
            {
                // This handler has no test mode, so a failure is always queued. A success does not
                // trigger RetryPendingAsync here.
                SavePending(report);
                AppLog.Write("[CR-03]");
                if (!quiet) Tell(exitCode, null);
            }
            return id;
        }
        catch (Exception ex)
        {
            AppLog.Write("[CR-06]", ex);
            return null;
        }
    }

    private static void SavePending(CrashReport report)
    {
        try
        {
            Directory.CreateDirectory(PendingDir);
            // File names begin with a UTC timestamp, so ordinal order is oldest first. Deleting
            // from the front until fewer than 10 remain keeps the queue at 10 after the new write.
            var files = Directory.GetFiles(PendingDir, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToList();
            while (files.Count >= MaxPending)
            {
                File.Delete(files[0]);
                files.RemoveAt(0);
            }
            // Six random hex characters keep two reports written in the same second from
            // colliding.
            var name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6] + ".json";
            File.WriteAllText(Path.Combine(PendingDir, name), report.ToJson());
        }
        catch { }
    }

    /// <summary>يرفع التقارير المعلّقة عند فتح المشغل.</summary>
    public static async Task RetryPendingAsync(LauncherConfig cfg, string? sessionToken, CancellationToken ct)
    {
        try
        {
            if (!Directory.Exists(PendingDir)) return;
            foreach (var f in Directory.GetFiles(PendingDir, "*.json").OrderBy(x => x, StringComparer.Ordinal).Take(MaxPending))
            {
                var report = CrashReport.FromJson(File.ReadAllText(f));
                // A report that cannot be parsed is deleted so it cannot block the queue.
                if (report is null) { File.Delete(f); continue; }
                // The first failed send ends the pass, leaving that file and later ones for the
                // next call.
                if (await SendAsync(cfg, sessionToken, report, ct).ConfigureAwait(false) is null) break; // ما زال بلا شبكة
                File.Delete(f);
                AppLog.Write("[CR-04]");
            }
        }
        catch (Exception ex)
        {
            // A read or delete error ends the pass; the remaining files stay queued.
            AppLog.Write("[CR-06]", ex);
        }
    }

    private static void Tell(uint exitCode, string? id)
    {
        // The notice body differs for sent and unsent reports. ShowNotice gets the id as its own
        // argument, while the fallback box appends it to the text.
        var body = id is not null
            ? $"رمز الخطأ {CrashReport.FormatExit(exitCode)}. أرسل تقرير بالعطل إلى فريق السيرفر؛ إن تواصلت مع الدعم فأعطهم هذا الرقم.\n\n"
              + "يحمل التقرير رمز الخطأ وإصدار لعبتك وبيانات جهازك الأساسية (إصدار ويندوز وبطاقة الرسوميات)، "
              + "ولا يحمل كلمات مرور ولا محادثات ولا ملفات شخصية."
            : $"رمز الخطأ {CrashReport.FormatExit(exitCode)}. تعذر إرسال تقرير العطل الآن، وسيرسل عند فتح المشغل في المرة القادمة.";
        try
        {
            // Without a WPF application nothing is shown. Going through the dispatcher lets this
            // run from a non-UI thread.
            var app = System.Windows.Application.Current;
            if (app is null) return;
            var show = ShowNotice;
            // Invoke returns ShowNotice's Task and Wait blocks until it completes. The fallback
            // box is right-aligned with right-to-left reading for the Arabic text.
            if (show is not null)
                app.Dispatcher.Invoke(() => show("أغلقت اللعبة فجأة", body, id)).Wait();
            else
                app.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(
                    id is null ? body : body + "\n\n" + id,
                    "أغلقت اللعبة فجأة",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.OK,
                    System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading));
        }
        catch { }
    }

    /// <summary>اختبار قسري بلا واجهة: ينشأ التقرير صحيحاً، ويُرفض الفشل الطبيعي.</summary>
    public static void SelfTest(string outDir)
    {
        var lines = new List<string>();
        try
        {
            Directory.CreateDirectory(outDir);
            var cfg = LauncherConfig.Load();
            // Builds a test report without sending it and writes it as indented JSON.
            var report = Build(cfg, 0xC0000005, TimeSpan.FromSeconds(5), 0, 0, true);
            File.WriteAllText(Path.Combine(outDir, "crash_report.json"), report.ToJson(pretty: true));
            lines.Add("built: ok");
            lines.Add("signature: " + report.Signature());

            // Each of these exit codes must produce no report; a non-null id is flagged as wrong.
            foreach (var normal in new uint[] { 0, 1, 0xD0D0DEADu, 0xEAC00001u, 0xFFFFFFFFu })
                lines.Add($"exit {CrashReport.FormatExit(normal)}: " + (OnGameExited(cfg, normal, TimeSpan.FromSeconds(5), 0, 0, null, test: true, silent: true) is null ? "no report (correct)" : "REPORTED (wrong)"));

            // One crash exit then takes the full path and sends for real, but with test set so
            // nothing is queued or retried.
            var id = OnGameExited(cfg, 0xC0000005, TimeSpan.FromSeconds(5), 0, 0, null, test: true, silent: true);
            lines.Add($"exit 0xC0000005: " + (id is null ? "send FAILED" : "reported"));
            if (id is not null) lines.Add("id: " + id);

            var path = Path.Combine(cfg.ClientDirectory, HookCrashLog);
            // Creates a hook log and checks that RemoveHookLog deletes it.
            File.WriteAllText(path, "[BT-CRASH-CAUGHT] selftest line\r\n");
            var created = File.Exists(path);
            lines.Add("hook log removed after the game: " + (created && RemoveHookLog(cfg.ClientDirectory) && !File.Exists(path) ? "ok" : "FAILED"));
        }
        catch (Exception ex)
        {
            // Only the exception's type name is recorded.
            lines.Add("error: " + ex.GetType().Name);
        }
        // The results file is written even after a failure.
        try { File.WriteAllLines(Path.Combine(outDir, "selftest_crash.txt"), lines); } catch { }
    }
}
