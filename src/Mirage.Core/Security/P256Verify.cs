using System.Security.Cryptography;

namespace Mirage.Core.Security;

/// <summary>ES256 verification against a public key given as SubjectPublicKeyInfo PEM text.</summary>
public static class P256Verify
{
    /// <summary>
    /// True when <paramref name="derSignature"/> is a valid DER ECDSA signature over the SHA-256 of
    /// <paramref name="data"/> by a P-256 key. A bad key, another curve or a bad signature gives
    /// false, never an exception.
    /// </summary>
    public static bool VerifyData(ReadOnlySpan<byte> data, byte[] derSignature, string publicKeyPem)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            if (ecdsa.KeySize != 256 || ecdsa.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                return false;
            return ecdsa.VerifyData(data, derSignature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            return false;
        }
    }
}
