/*
 * Controls how the WPF launcher starts, runs and shuts down. At startup it logs, hooks exception
 * handlers and exits with code 1 if the anti-debug check, the process guard or the native guard's
 * Init fails. It then looks for `--selftest-*` arguments, each of which runs one routine and exits
 * with 0, and applies any staged self-update. Next it loads and validates the configuration,
 * builds the API client, patch service and view model on that one config, and shows the window. A
 * background loop then repeats the guard checks every three seconds until OnExit cancels it.
 */
using System.Windows;
using System.Windows.Threading;
using Mirage.Launcher.Services;
using Mirage.Launcher.ViewModels;

namespace Mirage.Launcher;

public partial class App : Application
{
    private ApiClient? _api;
    private PatchService? _patch;
    private MainViewModel? _vm;
    private CancellationTokenSource? _antiDebugCts;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppLog.Write("[SU-01]");

        // Exceptions on the UI dispatcher go to OnUnhandled, which marks them handled so the
        // launcher keeps running.
        DispatcherUnhandledException += OnUnhandled;
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Write("[MX-02]", args.Exception);
            // Marking the exception observed keeps a faulted, unawaited task from escalating, so
            // such failures are only logged.
            args.SetObserved();
        };

        // This flag is only logged and does not change what startup does next.
        if (e.Args.Contains("--self-updated"))
        {
            AppLog.Write("[SU-02]");
        }

        // [LG-01][PG-01] المشغل لا يعمل تحت مصحح أو مراقب عمليات
        if (LauncherAntiDebug.IsDetected())
        {
            AppLog.Write("[LG-01]");
            Shutdown(1);
            return;
        }
        if (ProcessGuard.IsDetected())
        {
            AppLog.Write("[PG-01]");
            Shutdown(1);
            return;
        }

        // [LG-03] النواة الأصلية — إن تعذّرت فلا نتابع البتة، وإلا لعمل المشغل بلا أي تركيب
        if (!LauncherGuard.Init())
        {
            AppLog.Write("[LG-03]");
            Shutdown(1);
            return;
        }

        // [LG-10][LG-11] الجسات قد تكون غير جاهزة عند البدء؛ نفحصها كمستشعر دوري فقط
        RuntimeHealth.MarkGood();

        // وضع اختبار العزلة: يشغّل جسة واحدة ثم يخرج
        int selfTestIdx = Array.IndexOf(e.Args, "--selftest-extract");
        // The flag needs a value after it. For example, args ["--selftest-extract"] give index 0,
        // and 0+1 < 1 is false, so the mode is skipped and normal startup continues. The self-test
        // modes are checked in this order, and the first match wins.
        if (selfTestIdx >= 0 && selfTestIdx + 1 < e.Args.Length)
        {
            LauncherGuard.SelfTestExtract(e.Args[selfTestIdx + 1]);
            Shutdown(0);
            return;
        }

        // [AT-06] وضع اختبار العزلة لجسة التوقيع
        int attestSelfTestIdx = Array.IndexOf(e.Args, "--selftest-attest");
        // Two values must follow this flag.
        if (attestSelfTestIdx >= 0 && attestSelfTestIdx + 2 < e.Args.Length)
        {
            NativeAttest.SelfTest(e.Args[attestSelfTestIdx + 1], e.Args[attestSelfTestIdx + 2]);
            Shutdown(0);
            return;
        }

        // [SN-07] وضع اختبار التقرير — يرسل بيانة اختبار صريحة
        int crashSelfTestIdx = Array.IndexOf(e.Args, "--selftest-crash");
        if (crashSelfTestIdx >= 0 && crashSelfTestIdx + 1 < e.Args.Length)
        {
            CrashReporter.SelfTest(e.Args[crashSelfTestIdx + 1]);
            Shutdown(0);
            return;
        }

        // [VR-09] وضع التحقق غير التدميري من بيئة vcruntime
        int vcSelfTestIdx = Array.IndexOf(e.Args, "--selftest-vcruntime");
        // Two values are required, and the third is optional and passed as null when absent.
        if (vcSelfTestIdx >= 0 && vcSelfTestIdx + 2 < e.Args.Length)
        {
            VcRuntime.SelfTest(e.Args[vcSelfTestIdx + 1], e.Args[vcSelfTestIdx + 2],
                vcSelfTestIdx + 3 < e.Args.Length ? e.Args[vcSelfTestIdx + 3] : null);
            Shutdown(0);
            return;
        }

        // [SL-10] وضع الاختبار: يحقن شرائح أثر معروفة في العملية المثبتة ثم يخرج
        int sliceIdx = Array.IndexOf(e.Args, "--selftest-slice");
        // Four values are required. The fifth is optional and becomes true only when it is exactly
        // "main".
        if (sliceIdx >= 0 && sliceIdx + 4 < e.Args.Length)
        {
            SliceSelfTest.Run(e.Args[sliceIdx + 1], e.Args[sliceIdx + 2],
                e.Args[sliceIdx + 3], e.Args[sliceIdx + 4],
                sliceIdx + 5 < e.Args.Length && e.Args[sliceIdx + 5] == "main");
            Shutdown(0);
            return;
        }

        // لو وُجد تحديث جاهز يُطبَّق ويُعاد التشغيل قبل أي شيء آخر
        if (SelfUpdate.ApplyIfStaged())
        {
            Shutdown(0);
            return;
        }

        LauncherConfig cfg;
        // Validate returns an error string or null. Throwing on that string sends load failures
        // and validation failures down the same logging and message box path.
        try
        {
            cfg = LauncherConfig.Load();
            var cfgErr = cfg.Validate();
            if (cfgErr is not null) throw new InvalidOperationException(cfgErr);
        }
        catch (Exception ex)
        {
            AppLog.Write("[MX-01]", ex);
            MessageBox.Show(
                "المشغل غير مضبوط بشكل صحيح. نزله من جديد من الموقع:\n" +
                $"https://downloads.example/download/Mirage-Launcher.zip",
                "عالم السراب", MessageBoxButton.OK, MessageBoxImage.Error,
                MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            Shutdown(1);
            return;
        }

        // [SL-24] قرار المسار مرة واحدة عند البدء فقط، على عنوان الإعدادات
        LinkRoute.Decide(cfg);

        // Retrying pending crash reports runs on the thread pool without cancellation, so startup
        // does not wait for it.
        _ = Task.Run(() => CrashReporter.RetryPendingAsync(cfg, null, CancellationToken.None));
        Housekeeping.Run(cfg);

        // The view model takes the same cfg, API client and patch service. These fields are
        // disposed in OnExit.
        _api = new ApiClient(cfg);
        _patch = new PatchService(cfg);
        _vm = new MainViewModel(cfg, _api, _patch);

        var win = new MainWindow(_vm);
        MainWindow = win;
        win.Show();

        // The loop starts only after the window is shown, and OnExit cancels this token.
        _antiDebugCts = new CancellationTokenSource();
        _ = RunAntiDebugLoopAsync(_antiDebugCts.Token);
    }

    /// <summary>
    /// Each pass waits three seconds and then runs the checks. The first detection logs a tag,
    /// calls Shutdown(1) through Dispatcher.Invoke and ends the loop.
    /// </summary>
    private async Task RunAntiDebugLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Cancellation during the delay breaks the loop. Cancellation between passes ends it
            // at the while condition.
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (TaskCanceledException) { break; }

            if (LauncherAntiDebug.IsDetected())
            {
                AppLog.Write("[LG-02]");
                Dispatcher.Invoke(() => Shutdown(1));
                break;
            }
            if (ProcessGuard.IsDetected())
            {
                AppLog.Write("[PG-02]");
                Dispatcher.Invoke(() => Shutdown(1));
                break;
            }

            // [LG-10][LG-17]
            byte flag = LauncherGuard.Check();
            // Any nonzero flag means a failure. The two helpers can each add their own log tag,
            // LG-11 is always logged, and the launcher shuts down in every case.
            if (flag != 0)
            {
                if (LauncherGuard.IsHardwareBpFlag(flag)) AppLog.Write("[LG-10]");
                if (LauncherGuard.IsCheatEngineFlag(flag)) AppLog.Write("[LG-17]");
                AppLog.Write("[LG-11]");
                Dispatcher.Invoke(() => Shutdown(1));
                break;
            }
            else
            {
                // A zero flag renews the health mark that startup first set.
                RuntimeHealth.MarkGood();
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The check loop is stopped first. The view model and clients are released next, and the
        // native guard is unloaded just before the base handler.
        _antiDebugCts?.Cancel();
        _vm?.Shutdown();
        _api?.Dispose();
        _patch?.Dispose();
        LauncherGuard.Unload();
        base.OnExit(e);
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // [MX-03]
        AppLog.Write("[MX-03]", e.Exception);
        // The exception is marked handled so the process survives. The in-app dialog is used when
        // a view model exists and the window is visible, and the plain MessageBox covers the rest,
        // including failures before the window exists.
        e.Handled = true;
        if (_vm is { } viewModel && MainWindow is { IsVisible: true })
        {
            _ = viewModel.ShowDialogAsync(new DialogModel
            {
                Title = "حدث خطأ غير متوقع",
                Body = "أعد فتح المشغل إن لم يعمل كما يجب. وإن تكرر ذلك فتواصل مع الدعم.",
                PrimaryLabel = "حسنا"
            });
            return;
        }
        MessageBox.Show(
            "أعد فتح المشغل إن لم يعمل كما يجب. وإن تكرر ذلك فتواصل مع الدعم.",
            "حدث خطأ غير متوقع",
            MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
    }

    /// <summary>
    /// This static helper forwards a message to AppLog.Write without an exception.
    /// </summary>
    public static void Log(string message) => AppLog.Write(message);
}
