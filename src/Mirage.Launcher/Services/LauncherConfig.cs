using System.Text.Json;
using System.Text.Json.Serialization;
using Mirage.Core.Patching;

namespace Mirage.Launcher.Services;

/// <summary>
/// إعدادات المشغل: القيم المدمجة في <see cref="BuiltIn"/>، ويغيّرها ملف launcher.json بجانب المشغل إن وُجد.
/// </summary>
public sealed class LauncherConfig
{
    public const string FileName = "launcher.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string ClientDirectory { get; init; } = AppContext.BaseDirectory;
    public string GameExecutable { get; init; } = BuiltIn.GameExecutable;
    public string GameArguments { get; init; } = BuiltIn.GameArguments;
    public IReadOnlyList<int> GatePorts { get; init; } = BuiltIn.GatePorts;
    public string[] ApiCertificatePins { get; init; } = BuiltIn.ApiCertificatePins;
    public string[] ManifestPublicKeyPems { get; init; } = BuiltIn.ManifestPublicKeyPems;
    public bool CloseOnLaunch { get; init; }
    public bool DesktopShortcut { get; init; } = true;
    public string ServerName { get; init; } = "عالم السراب";
    public string[] ObsoleteFiles { get; init; } = [];

    [JsonPropertyName("apiBaseUrl")] public string ConfiguredApiBaseUrl { get; init; } = BuiltIn.ApiBaseUrl;
    [JsonPropertyName("patchBaseUrl")] public string ConfiguredPatchBaseUrl { get; init; } = BuiltIn.PatchBaseUrl;

    /// <summary>The API base; the relay's local door while the relay runs. Read again on every use.</summary>
    [JsonIgnore]
    public string ApiBaseUrl => LinkRoute.RelayBase ?? ConfiguredApiBaseUrl;

    /// <summary>The patch base, through the relay's local door while the relay runs.</summary>
    [JsonIgnore]
    public string PatchBaseUrl => LinkRoute.RelayBase is { } relay
        ? relay + new Uri(ConfiguredPatchBaseUrl).AbsolutePath.TrimEnd('/')
        : ConfiguredPatchBaseUrl;

    /// <summary>The built-in values, with launcher.json beside the launcher on top.</summary>
    public static LauncherConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(path)) return new LauncherConfig();
        return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException(FileName + " is empty.");
    }

    /// <summary>Null when the settings can be used, otherwise what is wrong.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(ClientDirectory) || !Directory.Exists(ClientDirectory))
            return "clientDirectory does not exist.";
        if (!SafePath.IsValidRelative(GameExecutable))
            return "gameExecutable is not a file name inside the client directory.";
        if (!IsHttps(ConfiguredApiBaseUrl) || !IsHttps(ConfiguredPatchBaseUrl))
            return "apiBaseUrl and patchBaseUrl must be https addresses.";
        if (ManifestPublicKeyPems.Length == 0)
            return "manifestPublicKeyPems is empty, so no update could be trusted.";
        if (GatePorts.Count == 0 || GatePorts.Any(p => p is < 1 or > 65535))
            return "gatePorts must list ports between 1 and 65535.";
        if (string.IsNullOrWhiteSpace(ServerName) || ServerName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "serverName must be usable as a file name.";
        return null;
    }

    private static bool IsHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
}
