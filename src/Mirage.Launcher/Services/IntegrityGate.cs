using Mirage.Core.Attestation;
using Mirage.Core.Patching;
using Mirage.Integrity;

namespace Mirage.Launcher.Services;

/// <summary>
/// [AT] بوابة التحقق قبل اللعب: تُثبت ملفات العميل لدى الخادم وتحمل رمز الجلسة الناتج.
/// تعمل عبر التصدير الأصلي، وعند غيابه عبر وحدة التحقق المُدارة بالطريقة نفسها.
/// </summary>
public sealed class IntegrityGate(LauncherConfig cfg) : IDisposable
{
    public sealed record Verdict(bool MayPlay, bool NeedsRepair);

    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    /// <summary>An unreachable server refuses play too.</summary>
    public bool Blocking { get; init; }

    /// <summary>The session token of the last attestation; null when there is none.</summary>
    public string? Token { get; private set; }

    public bool LastUnreachable { get; private set; }
    public string LastReason { get; private set; } = "";
    public bool LastDamaged { get; private set; }

    public async Task<Verdict> CheckAsync(string clientDirectory, PatchManifest manifest, CancellationToken ct)
    {
        await _oneAtATime.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            LastUnreachable = LastDamaged = false;
            LastReason = "";
            Token = null;
            var (code, reason, token) = await AttestAsync(clientDirectory, manifest, refresh: false, ct).ConfigureAwait(false);
            switch (code)
            {
                case NativeAttest.Ok:
                    Token = token;
                    AppLog.Write("[AT-01]");
                    return new Verdict(true, false);
                case NativeAttest.FilesDiffer:
                    AppLog.Write("[AT-02]");
                    return new Verdict(false, true);
                case NativeAttest.Unreachable:
                    LastUnreachable = true;
                    AppLog.Write("[AT-03]");
                    return new Verdict(!Blocking, false);
                case NativeAttest.Refused:
                    LastReason = reason;
                    AppLog.Write("[AT-04] " + reason);
                    return new Verdict(false, false);
                default:
                    LastDamaged = true;
                    AppLog.Write("[AT-07] " + code);
                    return new Verdict(false, false);
            }
        }
        finally { _oneAtATime.Release(); }
    }

    /// <summary>A fresh session token for the running game; null when none could be had.</summary>
    public async Task<string?> RefreshTokenAsync(string clientDirectory, PatchManifest? manifest, CancellationToken ct)
    {
        if (manifest is null) return null;
        await _oneAtATime.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var (code, _, token) = await AttestAsync(clientDirectory, manifest, refresh: true, ct).ConfigureAwait(false);
            if (code != NativeAttest.Ok || string.IsNullOrEmpty(token)) return null;
            Token = token;
            return token;
        }
        finally { _oneAtATime.Release(); }
    }

    private async Task<(int Code, string Reason, string? Token)> AttestAsync(string clientDirectory, PatchManifest manifest,
        bool refresh, CancellationToken ct)
    {
        var native = await Task.Run(() => NativeAttest.Run(cfg, clientDirectory, manifest, refresh, ct), ct).ConfigureAwait(false);
        if (native is not null)
            return (native.Code, native.Reason, native.Token);

        // No native export: the managed module measures and attests the same files.
        IntegrityReport report;
        // Made per call, so the check reaches the API base as it is now (the relay after a switch).
        using var http = ApiClient.CreateHttpClient(cfg, TimeSpan.FromSeconds(20));
        var module = new IntegrityModule(http);
        try { report = await module.InspectAsync(clientDirectory, manifest, ct, RuntimeHealth.AgeSeconds).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            AppLog.Write("[AT-07]", ex);
            return (NativeAttest.CannotInspect, "", null);
        }
        if (!report.AllMatched) return (NativeAttest.FilesDiffer, "", null);
        var result = await module.AttestAsync(report, ct).ConfigureAwait(false);
        if (result.Attested) return (NativeAttest.Ok, result.Reason, result.Token);
        return result.Reason == AttestReason.NotConfigured
            ? (NativeAttest.Unreachable, result.Reason, null)
            : (NativeAttest.Refused, result.Reason, null);
    }

    public void Dispose()
    {
        _oneAtATime.Dispose();
    }
}
