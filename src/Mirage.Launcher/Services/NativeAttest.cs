/*
 * Calls a native attestation export, resolved once through LauncherGuard, and turns its reply into
 * a Result. Run passes the client directory, the manifest bytes, this module's identity hash, the
 * API URL, newline-joined certificate pins and a refresh flag. It gets back up to 16 KiB of
 * NUL-terminated UTF-8 text made of key=value lines. While the call blocks, cancellation is
 * forwarded to the separate cancel export. SelfTest runs the same path against a client's
 * manifest.json and writes a summary file.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Mirage.Core.Attestation;
using Mirage.Core.Patching;
using Mirage.Integrity;

namespace Mirage.Launcher.Services;

/// <summary>
/// Marshalling for the native attestation client, resolved by export name.
/// </summary>
internal static class NativeAttest
{
    public const int Ok = 0;
    public const int Refused = 1;
    public const int FilesDiffer = 2;
    public const int CannotInspect = 3;
    public const int Unreachable = 4;
    public const int BadArguments = -1;

    public sealed class Result
    {
        public int Code { get; init; }
        public Dictionary<string, string> Fields { get; } = new(StringComparer.Ordinal);
        public List<string> Problems { get; } = [];

        /// <summary>
        /// A missing key reads as an empty string, so Reason, Message and Token never return null.
        /// </summary>
        public string Get(string key) => Fields.TryGetValue(key, out string? v) ? v : "";
        public string Reason => Get("reason");
        public string Message => Get("message");
        public string Token => Get("token");

        /// <summary>
        /// Anything that is not an integer naming a defined AttestPolicy value, including a missing
        /// field, becomes AttestPolicy.Unknown.
        /// </summary>
        public AttestPolicy Policy =>
            int.TryParse(Get("policy"), out int p) && Enum.IsDefined(typeof(AttestPolicy), p)
                ? (AttestPolicy)p
                : AttestPolicy.Unknown;

        /// <summary>
        /// The value is parsed with the invariant culture; an absent or unparseable value gives
        /// null.
        /// </summary>
        public DateTimeOffset? ExpiresAt =>
            DateTimeOffset.TryParse(Get("expires"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTimeOffset v) ? v : null;
    }

    private delegate int RunDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string clientDir,
        [In] byte[] manifest,
        int manifestLen,
        [MarshalAs(UnmanagedType.LPStr)] string moduleSha256,
        [MarshalAs(UnmanagedType.LPStr)] string apiBaseUrl,
        [MarshalAs(UnmanagedType.LPStr)] string pins,
        int refresh,
        [In, Out] byte[] output,
        int outputCapacity);

    private delegate void CancelDelegate();

    private static RunDelegate? _run;
    private static CancelDelegate? _cancel;
    private static bool _resolved;

    private static void EnsureResolved()
    {
        // Resolution runs only once. If an export is missing, its delegate stays null and is never
        // looked up again, so Available stays false for the rest of the process.
        if (_resolved) return;
        _run = LauncherGuard.ResolveExport<RunDelegate>("Attest_Run");
        _cancel = LauncherGuard.ResolveExport<CancelDelegate>("Attest_Cancel");
        _resolved = true;
    }

    public static bool Available
    {
        get { EnsureResolved(); return _run is not null; }
    }

    public static Result? Run(LauncherConfig cfg, string clientDirectory,
        PatchManifest manifest, bool refresh, CancellationToken ct)
    {
        EnsureResolved();
        // Null, as opposed to a Result, means the export is absent.
        if (_run is null)
            return null;

        ct.ThrowIfCancellationRequested();
        byte[] mb = manifest.ToBytes();
        var output = new byte[16 * 1024];

        // The callback swallows everything: it runs on whichever thread cancels, and an exception
        // escaping there must not bring the launcher down. Attest_Cancel is its own narrow seam.
        using CancellationTokenRegistration registration = ct.Register(static () =>
        {
            try { _cancel?.Invoke(); }
            catch { }
        });

        int code = _run(clientDirectory, mb, mb.Length, IntegrityModule.IdentityHash(),
            cfg.ApiBaseUrl, string.Join('\n', cfg.ApiCertificatePins),
            refresh ? 1 : 0, output, output.Length);
        // If cancellation arrived while the native call ran, the output is dropped and
        // OperationCanceledException propagates.
        ct.ThrowIfCancellationRequested();

        var result = new Result { Code = code };
        int nul = Array.IndexOf(output, (byte)0);
        // Without a NUL terminator, the whole 16 KiB buffer is decoded.
        int len = nul < 0 ? output.Length : nul;
        string text = System.Text.Encoding.UTF8.GetString(output, 0, len);

        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = line.IndexOf('=');
            // Lines without '=' or with an empty key are skipped. Only the first '=' splits a
            // line, so "reason=a=b" gives key reason with value "a=b".
            if (eq <= 0) continue;
            string k = line[..eq];
            string v = line[(eq + 1)..];
            // Problem lines are all kept in order, while a repeated key of any other name keeps
            // its last value.
            if (k == "problem") result.Problems.Add(v);
            else result.Fields[k] = v;
        }

        return result;
    }

    /// <summary>
    /// Writes whether the attestation export was found and what it answered to
    /// selftest_attest.txt in <paramref name="outDir"/>.
    /// </summary>
    public static void SelfTest(string outDir, string clientDir)
    {
        var lines = new List<string>();
        try
        {
            Directory.CreateDirectory(outDir);
            PatchManifest m = PatchManifest.FromBytes(
                File.ReadAllBytes(Path.Combine(clientDir, "manifest.json")));
            Result? r = Run(LauncherConfig.Load(), clientDir, m, refresh: false, CancellationToken.None);
            if (r is null)
                lines.Add("export: missing");
            else
            {
                lines.Add("export: ok");
                lines.Add("code: " + r.Code);
                foreach (var kv in r.Fields.OrderBy(k => k.Key, StringComparer.Ordinal))
                    lines.Add(kv.Key == "token" ? $"token: {kv.Value.Length} chars" : kv.Key + ": " + kv.Value);
                foreach (string p in r.Problems)
                    lines.Add("problem: " + p);
            }
        }
        catch (Exception e)
        {
            // Only the exception's type name is recorded, and a failure to write the file is
            // ignored.
            lines.Add("error: " + e.GetType().Name);
        }
        try { File.WriteAllLines(Path.Combine(outDir, "selftest_attest.txt"), lines); }
        catch { }
    }
}
