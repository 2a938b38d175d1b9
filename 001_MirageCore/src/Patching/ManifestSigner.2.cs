using System.Security.Cryptography;

namespace Mirage.Core.Patching;

/// <summary>
/// ECDSA-P256 / SHA-256 signatures over the canonical manifest bytes.
/// </summary>
public static class ManifestSigner
{
    /// <summary>Returns (private PEM, public PEM).</summary>
    public static (string PrivatePem, string PublicPem) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    public static string Sign(ReadOnlySpan<byte> manifestBytes, string privateKeyPem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        // DER signature format; Verify must use the same format or every check fails.
        return Convert.ToBase64String(ecdsa.SignData(manifestBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    public static bool Verify(ReadOnlySpan<byte> manifestBytes, string signatureBase64, string publicKeyPem)
    {
        return Verify(manifestBytes, signatureBase64, new[] { publicKeyPem });
    }

    /// <summary>
    /// Key rotation: accepts a manifest signature that verifies against ANY of
    /// <paramref name="publicKeyPems"/>. The single-key overload above delegates into this one.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> manifestBytes, string signatureBase64, IEnumerable<string> publicKeyPems)
    {
        byte[] sig;
        // Malformed base64 gives false instead of throwing; surrounding whitespace is trimmed
        // first.
        try { sig = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }
        // The first key that verifies wins; an empty key list always gives false.
        foreach (string pem in publicKeyPems)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            if (ecdsa.VerifyData(manifestBytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return true;
        }
        return false;
    }
}
