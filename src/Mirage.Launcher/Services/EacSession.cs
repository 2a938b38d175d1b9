using System.Text;
using Mirage.Core.Eos;

namespace Mirage.Launcher.Services;

/// <summary>
/// [EAC] جلسة الحماية من الغش: معرّف التثبيت، ورمز EOS الذي يُبادل برمز الجلسة، وقيم البيئة التي تمررها اللعبة.
/// </summary>
public static class EacSession
{
    /// <summary>The loopback port of the anti-cheat channel the game talks to.</summary>
    public const int ChannelPort = 9500;

    private static readonly string[] Variables = ["MIRAGE_EAC", "MIRAGE_EAC_PORT", "MIRAGE_EOS_TOKEN", "MIRAGE_EOS_LOGIN"];

    private static string InstallIdPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirage", "install-id.txt");

    /// <summary>Whether this server runs the anti-cheat, as its token exchange last said.</summary>
    public static bool Required { get; private set; } = true;

    /// <summary>The last exchange failed for a reason other than the server not running the anti-cheat.</summary>
    public static bool LastTokenFailed { get; private set; }

    /// <summary>This Windows user's install id, made once; null when it can't be stored.</summary>
    public static string? GetOrCreateInstallId()
    {
        try
        {
            if (File.Exists(InstallIdPath) && File.ReadAllText(InstallIdPath).Trim() is var kept && EosAccessToken.IsValidInstallId(kept))
                return kept;
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(InstallIdPath)!);
            File.WriteAllText(InstallIdPath, id);
            return id;
        }
        catch (Exception ex)
        {
            AppLog.Write("[EAC-01]", ex);
            return null;
        }
    }

    /// <summary>
    /// Exchanges the session token for an mt1 token and sets the game's anti-cheat variables;
    /// true when they are set. A server without the anti-cheat (404) makes it not required.
    /// </summary>
    public static async Task<bool> PrepareAsync(LauncherConfig cfg, string? sessionToken, CancellationToken ct)
    {
        Clear();
        LastTokenFailed = false;
        var installId = GetOrCreateInstallId();
        if (string.IsNullOrEmpty(sessionToken) || installId is null)
        {
            LastTokenFailed = true;
            return false;
        }
        try
        {
            using var http = ApiClient.CreateHttpClient(cfg, TimeSpan.FromSeconds(15));
            using var body = new StringContent(EosTokenWire.BuildRequest(sessionToken, installId), Encoding.UTF8, "text/plain");
            using var response = await http.PostAsync(new Uri(new Uri(cfg.ApiBaseUrl.TrimEnd('/') + "/"), "api/eos/token"), body, ct)
                .ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                Required = false;
                AppLog.Write("[EAC-02]");
                return false;
            }
            Required = true;
            var token = response.IsSuccessStatusCode
                ? EosTokenWire.ParseResponse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))
                : null;
            if (token is null)
            {
                LastTokenFailed = true;
                AppLog.Write("[EAC-03] " + (int)response.StatusCode);
                return false;
            }
            Environment.SetEnvironmentVariable("MIRAGE_EAC", "1");
            Environment.SetEnvironmentVariable("MIRAGE_EAC_PORT", ChannelPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Environment.SetEnvironmentVariable("MIRAGE_EOS_TOKEN", token);
            Environment.SetEnvironmentVariable("MIRAGE_EOS_LOGIN", EosAccessToken.DeriveSubject(installId));
            AppLog.Write("[EAC-04]");
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            LastTokenFailed = true;
            AppLog.Write("[EAC-03]", ex);
            return false;
        }
    }

    /// <summary>Removes the anti-cheat variables, so a later launch never inherits a spent token.</summary>
    public static void Clear()
    {
        foreach (var name in Variables) Environment.SetEnvironmentVariable(name, null);
    }

    public static void ReportRefused(EacStartException ex) =>
        AppLog.Write($"[EAC-10] service={(ex.ServiceProblem ? 1 : 0)} mode={ex.EacMode}");

    public static void ReportLaunch(int eacMode, int eacMoved) => AppLog.Write($"[EAC-11] mode={eacMode} moved={eacMoved}");

    public static void ReportExit(int eacMode, uint exitCode, TimeSpan ran) =>
        AppLog.Write($"[EAC-12] mode={eacMode} exit=0x{exitCode:X8} secs={(long)ran.TotalSeconds}");
}

/// <summary>The game could not start because the anti-cheat (or its service) did not.</summary>
public sealed class EacStartException(bool serviceProblem, int eacMode)
    : Exception(serviceProblem ? "The anti-cheat service could not be installed." : "The anti-cheat did not start.")
{
    public bool ServiceProblem { get; } = serviceProblem;
    public int EacMode { get; } = eacMode;
}
