/*
 * Checks that a driver catalogue (.cat, a PKCS #7 signed message) is signed by one certificate:
 * the signer that names that certificate must be there and its signature must hold under the
 * certificate's key. Whether the certificate chains to a trusted root is left to Windows, which
 * decides it when it loads the driver.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>The signature of a driver catalogue.</summary>
internal static class CatalogSignature
{
    /// <summary>Null when <paramref name="catalog"/> is signed by <paramref name="certificate"/>; otherwise what is wrong.</summary>
    public static string? Check(byte[] catalog, X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(certificate);

        var message = new SignedCms();
        try
        {
            message.Decode(catalog);
        }
        catch (CryptographicException ex)
        {
            return "it is not a signed message (" + ex.Message + ")";
        }

        if (message.SignerInfos.Count == 0)
        {
            return "it has no signer";
        }

        foreach (var signer in message.SignerInfos)
        {
            if (!Names(signer, certificate))
            {
                continue;
            }

            try
            {
                signer.CheckSignature(new X509Certificate2Collection(certificate), verifySignatureOnly: true);
                return null;
            }
            catch (CryptographicException ex)
            {
                return "its signature does not hold (" + ex.Message + ")";
            }
        }

        return "none of its signers is that certificate";
    }

    /// <summary>Whether the signer is the certificate, by the certificate it carries or by the identifier it names.</summary>
    private static bool Names(SignerInfo signer, X509Certificate2 certificate)
    {
        if (signer.Certificate is { } carried)
        {
            return string.Equals(carried.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase);
        }

        return signer.SignerIdentifier.Value switch
        {
            X509IssuerSerial issuerSerial =>
                string.Equals(issuerSerial.IssuerName, certificate.Issuer, StringComparison.Ordinal)
                && string.Equals(issuerSerial.SerialNumber, certificate.SerialNumber, StringComparison.OrdinalIgnoreCase),
            string keyIdentifier => certificate.Extensions.OfType<X509SubjectKeyIdentifierExtension>()
                .Any(extension => string.Equals(extension.SubjectKeyIdentifier, keyIdentifier, StringComparison.OrdinalIgnoreCase)),
            _ => false,
        };
    }
}
