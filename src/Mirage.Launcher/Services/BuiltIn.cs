/*
 * Compile-time settings: server and patch endpoints, certificate pins, manifest public keys in PEM
 * form, the game executable with its command-line arguments, and a list of gate ports.
 */
namespace Mirage.Launcher.Services;

/// <summary>
/// الإعدادات المدمجة في الملف التنفيذي نفسه.
/// </summary>
internal static class BuiltIn
{
    /// <summary>عنوان السيرفر الرئيسي.</summary>
    public const string ApiBaseUrl = "https://203.0.113.10:8443";

    public const string PatchBaseUrl = "https://203.0.113.10:8443/patch";

    /// <summary>
    /// Each pin is written as "sha256/" followed by a base64 digest.
    /// </summary>
    public static readonly string[] ApiCertificatePins =
        ["sha256/BxqYyTQk2abn5hho8tQgUwzEvNTbYa1hl8hPTzY6TjI="];
    public static readonly string[] ManifestPublicKeyPems =
        [
            "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIlN4YxgqVoTm89rnXxIRgr2ZFAIr\nSaf6O7I6xEANJhwbp2RcGwxz55hQenmPQPkHKXjUu3p8+6CUrvliZjY7Nw==\n-----END PUBLIC KEY-----",
        ];

    public const string GameExecutable = "Fiesta.bin";

    public const string GameArguments = "-i 203.0.113.10 -p 9010";

    public static readonly int[] GatePorts = [9010, 9810, 9820, 9210, 9212, 9214, 9216, 9418, 9423, 9426];
}
