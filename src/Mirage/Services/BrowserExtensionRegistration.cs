/*
 * Registers the bundled native-messaging host manifest for Chrome and Edge under the current user,
 * after checking that both the host manifest and the extension's manifest.json sit beside the
 * executable.
 */
using System.IO;
using Microsoft.Win32;

namespace Mirage.Services;

internal static class BrowserExtensionRegistration
{
    public static string ExtensionFolder =>
        Path.Combine(AppContext.BaseDirectory, "BrowserExtension");

    public static void Register()
    {
        string manifest = Path.Combine(
            AppContext.BaseDirectory, "BrowserHost", "com.quatevan.mirage.json");
        // When either file is missing, an IOException with a German user message is thrown and
        // nothing is written to the registry.
        if (!File.Exists(manifest) || !File.Exists(Path.Combine(ExtensionFolder, "manifest.json")))
            throw new IOException("Die Browser-Erweiterung fehlt. Bitte die vollständige Mirage-Ausgabe verwenden.");
        // CreateSubKey also opens an existing key, so running this again overwrites the default
        // value with the current path.
        foreach (var vendor in new[]{@"Google\Chrome", @"Microsoft\Edge"})
        using (var key = Registry.CurrentUser.CreateSubKey(
            $@"Software\{vendor}\NativeMessagingHosts\com.quatevan.mirage"))
            key.SetValue("", manifest, RegistryValueKind.String);
    }
}
