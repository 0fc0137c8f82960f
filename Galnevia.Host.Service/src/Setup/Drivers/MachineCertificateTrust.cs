/*
 * Adds, checks and removes a certificate by thumbprint in the local machine Root and
 * TrustedPublisher stores through X509Store. Each method opens its own store, finds matches with
 * Find, and disposes every certificate it enumerated. Add and Remove return whether this call
 * changed the store, which lets an installer record only its own additions.
 */
using System.Security.Cryptography.X509Certificates;

namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>
/// <see cref="ICertificateTrust"/> against this machine's certificate stores.
/// </summary>
/// <remarks>
/// Both stores are local machine certificate stores, which is where Windows
/// looks when it loads the driver.
///
/// Nothing here interprets what is in a store. Whether a certificate genuinely
/// chains to a trust anchor is decided by the operating system when something is
/// loaded against it. The thumbprint alone is what these stores identify a
/// certificate by.
/// </remarks>
public sealed class MachineCertificateTrust : ICertificateTrust
{
    /// <summary>
    /// Opened read-only, so a lookup never writes; the matches are disposed before returning and
    /// only their count is used.
    /// </summary>
    public bool IsTrusted(TrustStore store, string thumbprint)
    {
        using var source = new X509Store(NameOf(store), StoreLocation.LocalMachine);
        source.Open(OpenFlags.ReadOnly);
        var found = Find(source, thumbprint);
        DisposeAll(found);
        return found.Count > 0;
    }

    /// <summary>
    /// Returns false without writing when any entry already has the thumbprint; true means this
    /// call added it.
    /// </summary>
    public bool Add(TrustStore store, X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        using var destination = new X509Store(NameOf(store), StoreLocation.LocalMachine);
        destination.Open(OpenFlags.ReadWrite);

        // A certificate the store already holds is detected up front and not
        // added again, so the caller learns that this call did not add it.
        var present = Find(destination, certificate.Thumbprint);
        DisposeAll(present);
        if (present.Count > 0)
        {
            return false;
        }

        // The certificate passed in is not disposed here; the caller keeps it.
        destination.Add(certificate);
        return true;
    }

    public bool Remove(TrustStore store, string thumbprint)
    {
        // Opening a store creates it if it does not exist, so the check has to
        // precede it: removing a thumbprint the store does not hold would otherwise
        // create the store as a side effect of it.
        if (!IsTrusted(store, thumbprint))
        {
            return false;
        }

        using var destination = new X509Store(NameOf(store), StoreLocation.LocalMachine);
        destination.Open(OpenFlags.ReadWrite);

        var found = Find(destination, thumbprint);
        try
        {
            // Every entry with the thumbprint is removed, not the first, so that
            // no copy leaves the driver trusted after uninstall.
            foreach (var certificate in found)
            {
                destination.Remove(certificate);
            }
            // False is reached only when the entry disappeared between the check above and this
            // second search.
            return found.Count > 0;
        }
        finally
        {
            DisposeAll(found);
        }
    }

    /// <summary>
    /// Only the two stores the setup uses are mapped; any other value throws before a store is
    /// opened.
    /// </summary>
    private static StoreName NameOf(TrustStore store) => store switch
    {
        TrustStore.Root => StoreName.Root,
        TrustStore.TrustedPublisher => StoreName.TrustedPublisher,
        _ => throw new ArgumentOutOfRangeException(nameof(store), store, "Unknown certificate store.")
    };

    /// <summary>
    /// Matches on the thumbprint alone, ignoring spaces and case. Every
    /// enumerated certificate that does not match is disposed at once.
    /// </summary>
    private static List<X509Certificate2> Find(X509Store store, string thumbprint)
    {
        // A null, empty or whitespace thumbprint throws, so a search with nothing to match never
        // runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);
        // Spaces are stripped from the wanted value only, so 'AB CD' matches a certificate whose
        // Thumbprint reads 'abcd'.
        var wanted = thumbprint.Replace(" ", string.Empty);

        var matches = new List<X509Certificate2>();
        foreach (var certificate in store.Certificates)
        {
            if (string.Equals(certificate.Thumbprint, wanted, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(certificate);
            }
            else
            {
                certificate.Dispose();
            }
        }
        return matches;
    }

    /// <summary>
    /// Every held certificate is owned by the caller once enumerated, matching or not.
    /// </summary>
    private static void DisposeAll(List<X509Certificate2> certificates)
    {
        foreach (var certificate in certificates)
        {
            certificate.Dispose();
        }
    }
}
