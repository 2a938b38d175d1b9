using System.Net;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using Mirage.Core.Security;

namespace Mirage.Launcher.Services;

public sealed record SignInResult(bool Ok, string? Account, string? Key, bool NewClient, string? Error);

public sealed record ServerStatus(bool Online, bool Maintenance);

public sealed record LauncherNewsItem(string Title, string Date, string? Link, string? Image);

/// <summary>
/// عميل واجهة السيرفر للمشغل: الدخول والتذاكر والحالة والأخبار، عبر JSON تحت api/launcher/.
/// الأخطاء الشبكية تعود رموزا: pin عند فشل التحقق من هوية الخادم، وunreachable لغيرها.
/// </summary>
public sealed class ApiClient(LauncherConfig cfg) : IDisposable
{
    public sealed record TicketResult(bool Ok, string? Ticket, string? Account, int Ttl, bool NewClient, string? Error);

    /// <summary>
    /// Web defaults use camelCase names and match properties case-insensitively, so the anonymous
    /// bodies go out as name, password and installId.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client for this object's lifetime, with a 15-second timeout per request. Dispose
    /// releases it.
    /// </summary>
    private readonly HttpClient _http = CreateHttpClient(cfg, TimeSpan.FromSeconds(15));

    /// <summary>An HTTP client whose TLS is pinned to the configured API certificates.</summary>
    public static HttpClient CreateHttpClient(LauncherConfig cfg, TimeSpan timeout)
    {
        // Pooled connections are retired after two minutes, so a changed address for the host is
        // picked up without a restart.
        var handler = new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = CertificatePinning.CreateValidator(cfg.ApiCertificatePins) },
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };
        // The trailing slash matters: without it, a relative path would replace the base's last
        // segment instead of being appended.
        return new HttpClient(handler) { Timeout = timeout, BaseAddress = new Uri(cfg.ApiBaseUrl.TrimEnd('/') + "/") };
    }

    // The base is read on every call: it follows the relay when one starts.
    private Uri At(string path) => new(new Uri(cfg.ApiBaseUrl.TrimEnd('/') + "/"), path);

    private sealed record Reply(bool Ok, string? Account, string? Key, string? Ticket, int Ttl, bool NewClient, string? Error);

    private async Task<Reply> PostAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            // At gives an absolute Uri, so the BaseAddress fixed at creation does not apply to
            // this request.
            using var response = await _http.PostAsJsonAsync(At(path), body, Json, ct).ConfigureAwait(false);
            // Checked before reading the body, because a 429 body need not parse as a Reply.
            if (response.StatusCode == HttpStatusCode.TooManyRequests) return Failed("rate");
            // A body that is not JSON throws and ends in the catch below as "unreachable". A JSON
            // null gives null.
            var reply = await response.Content.ReadFromJsonAsync<Reply>(Json, ct).ConfigureAwait(false);
            if (reply is null) return Failed("unreachable");
            // A failed reply with no error text becomes "unreachable", so callers always see a
            // non-empty code when Ok is false.
            return reply.Ok || reply.Error is { Length: > 0 } ? reply : reply with { Error = "unreachable" };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return Failed(TransportError(ex)); }
    }

    private static Reply Failed(string error) => new(false, null, null, null, 0, false, error);

    /// <summary>
    /// An inner AuthenticationException means the TLS handshake failed, which includes the pin
    /// validator rejecting the certificate.
    /// </summary>
    private static string TransportError(Exception ex) =>
        ex is HttpRequestException { InnerException: AuthenticationException } ? "pin" : "unreachable";

    public async Task<SignInResult> LauncherSignInAsync(string name, string password, string installId, CancellationToken ct)
    {
        var r = await PostAsync("api/launcher/signin", new { name, password, installId }, ct).ConfigureAwait(false);
        return new SignInResult(r.Ok, r.Account, r.Key, r.NewClient, r.Error);
    }

    public async Task<TicketResult> LauncherTicketAsync(string deviceKey, string token, CancellationToken ct)
    {
        // The server field is named key, not deviceKey.
        var r = await PostAsync("api/launcher/ticket", new { key = deviceKey, token }, ct).ConfigureAwait(false);
        return new TicketResult(r.Ok, r.Ticket, r.Account, r.Ttl, r.NewClient, r.Error);
    }

    /// <summary>Best effort: the key is dropped on this device whatever the server says.</summary>
    public async Task LauncherSignOutAsync(string deviceKey, CancellationToken ct)
    {
        var r = await PostAsync("api/launcher/signout", new { key = deviceKey }, ct).ConfigureAwait(false);
        if (!r.Ok) AppLog.Write("[LA-06] " + r.Error);
    }

    /// <summary>Null when the server can't be reached.</summary>
    public async Task<ServerStatus?> GetStatusAsync(CancellationToken ct)
    {
        // A non-success status also throws here, so it too yields null.
        try { return await _http.GetFromJsonAsync<ServerStatus>(At("api/launcher/status"), Json, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Unlike the other reads, errors here are not caught and reach the caller. A JSON null body
    /// gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<LauncherNewsItem>> GetLauncherNewsAsync(CancellationToken ct) =>
        await _http.GetFromJsonAsync<List<LauncherNewsItem>>(At("api/launcher/news"), Json, ct).ConfigureAwait(false) ?? [];

    /// <summary>A news picture by the name the news item gives; null when it can't be had.</summary>
    public async Task<byte[]?> GetLauncherNewsImageAsync(string image, CancellationToken ct)
    {
        // Escaping keeps the name in one path segment: "a/b.png" is sent as "a%2Fb.png".
        try { return await _http.GetByteArrayAsync(At("api/launcher/news/images/" + Uri.EscapeDataString(image)), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return null; }
    }

    public void Dispose() => _http.Dispose();
}
