using System.Security.Cryptography;

namespace Mirage.Core.Patching;

/// <summary>
/// ECDSA-P256 / SHA-256 signatures over the canonical manifest bytes.
/// </summary>
public static partial class ManifestSigner
{
    /// <summary>Returns (private PEM, public PEM).</summary>
    public static (string PrivatePem, string PublicPem) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }
}
