using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Mirage.Core.Security;

public static class CertificatePinning
{
    /// <summary>SHA-256 of the certificate's SubjectPublicKeyInfo DER, formatted "sha256/"+Base64.</summary>
    public static string ComputePin(X509Certificate2 cert)
    {
        byte[] spki = cert.PublicKey.ExportSubjectPublicKeyInfo();
        return "sha256/" + Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(spki));
    }

    /// <summary>
    /// RemoteCertificateValidationCallback that accepts the server certificate iff its SPKI
    /// SHA-256 matches one of <paramref name="pins"/> (each normalized: trimmed). Certificate
    /// expiry IS still enforced -- the rest of the certificate chain/path validation is not
    /// (trust rests on the pin, not the CA chain). With no pins, normal validation applies.
    /// </summary>
    public static RemoteCertificateValidationCallback CreateValidator(IReadOnlyCollection<string> pins)
    {
        // Blank pins are dropped, so a list made only of whitespace counts as empty and falls back
        // to normal validation.
        var normalized = pins.Select(p => p.Trim()).Where(p => p.Length > 0).ToHashSet(StringComparer.Ordinal);
        return (_, certificate, _, sslPolicyErrors) =>
        {
            // With no pins, the decision is the platform's ordinary chain check.
            if (normalized.Count == 0) return sslPolicyErrors == SslPolicyErrors.None;
            if (certificate == null) return false;
            using var cert = new X509Certificate2(certificate);
            // The validity window is checked by hand because sslPolicyErrors is ignored once pins
            // are present.
            if (DateTime.UtcNow > cert.NotAfter.ToUniversalTime() || DateTime.UtcNow < cert.NotBefore.ToUniversalTime()) return false;
            return normalized.Contains(ComputePin(cert));
        };
    }
}
