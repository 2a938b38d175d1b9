using System.Security.Cryptography;
using Mirage.Core.Security;

namespace Mirage.Core.Patching;

/// <summary>
/// manifest signature, ES256 over the manifest bytes: ECDSA on P-256 with SHA-256,
/// the signature DER-encoded and passed around as base64. keys are PEM text -
/// PKCS#8 for the private half, SubjectPublicKeyInfo for the public one. the
/// verifying side is Core/Security/P256Verify.cs
/// </summary>
public static partial class ManifestSigner
{
    // the signature is base64 of the DER-encoded ECDSA signature over SHA-256 of the bytes
    public static string Sign(ReadOnlySpan<byte> manifestBytes, string privateKeyPem)
    {
        // the curve comes from the imported key, so this method does not itself check for P-256.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        // DER form, as in the summary, not the fixed-length r and s form; the verifying side must
        // read the same form.
        var signature = ecdsa.SignData(manifestBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return Convert.ToBase64String(signature);
    }

    /// <summary>
    /// no context is added here, so this verifies only signatures made by the Sign without a
    /// context.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> manifestBytes, string signatureBase64, string publicKeyPem)
        => Verify(manifestBytes, signatureBase64, new[] { publicKeyPem });

    // the context is put in front of the signed bytes, so a signature made for one purpose
    // does not verify for another
    public static string Sign(ReadOnlySpan<byte> manifestBytes, string privateKeyPem, string context)
        => Sign(WithContext(manifestBytes, context), privateKeyPem);

    /// <summary>
    /// the same context must be given when signing and verifying. For example, "release\n" puts 8
    /// bytes in front of a 1000-byte manifest, and 1008 bytes are verified.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> manifestBytes, string signatureBase64,
        IEnumerable<string> publicKeyPems, string context)
        => Verify(WithContext(manifestBytes, context), signatureBase64, publicKeyPems);

    private static byte[] WithContext(ReadOnlySpan<byte> manifestBytes, string context)
    {
        // printable ASCII ending in a line break, so the context cannot run into the bytes after it
        if (string.IsNullOrEmpty(context) || !context.EndsWith('\n')
            || context.Any(c => c != '\n' && (c < ' ' || c > '~')))
            throw new ArgumentException(
                "a signature context is non-empty printable ASCII ending with a line break", nameof(context));
        // the check above allows only ASCII, so this is one byte per character.
        var prefix = System.Text.Encoding.ASCII.GetBytes(context);
        var message = new byte[prefix.Length + manifestBytes.Length];
        prefix.CopyTo(message, 0);
        manifestBytes.CopyTo(message.AsSpan(prefix.Length));
        return message;
    }

    /// <summary>
    /// true when any of the given public keys verifies the signature, so more than one
    /// key can be trusted at a time
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> manifestBytes, string signatureBase64,
        IEnumerable<string> publicKeyPems)
    {
        byte[] signature;
        // Trim lets a signature read from a file with a trailing line break still decode.
        try { signature = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; } // a corrupted manifest, same as a tampered one
        // an empty key list verifies nothing and gives false.
        foreach (var key in publicKeyPems)
            if (P256Verify.VerifyData(manifestBytes, signature, key)) return true;
        return false;
    }
}
