/*
 * Wraps one identity private key and uses it to issue everything a device checks against its
 * public half: session tickets, pair proofs, owner proofs and build signatures. The signer can
 * only be made from a PKCS#8 private key. Each method hands that key to the matching type's static
 * Issue or Sign.
 */
using System;

namespace Galnevia.Crypto.Tickets;

/// <summary>
/// The issuer half of what <see cref="TicketVerifier"/> checks. It mints session tickets,
/// pair and owner proofs, and signs builds.
/// </summary>
public sealed class TicketSigner : IDisposable
{
    /// <summary>
    /// Every ticket's StartBy is set to its issue time plus this, so the connection must start
    /// within 120 seconds, plus the verifier's skew.
    /// </summary>
    private const long StartWithinSeconds = 120;

    private readonly IdentityKey _key;

    private TicketSigner(IdentityKey key) => _key = key;

    public IdentityPublicKey PublicKey => _key.PublicKey;

    public static TicketSigner FromPkcs8(ReadOnlySpan<byte> pkcs8) =>
        new(IdentityKey.ImportPkcs8PrivateKey(pkcs8));

    public SessionTicket Issue(ReadOnlySpan<byte> sessionId, long now,
        IdentityPublicKey client, IdentityPublicKey host, ReadOnlySpan<byte> hostDeviceId,
        TicketLimits limits)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(now);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(limits);
        // For example, now = 1000 gives IssuedAt 1000 and StartBy 1120.
        return SessionTicket.Issue(_key, sessionId, now, now + StartWithinSeconds,
            client, host, hostDeviceId, limits);
    }

    public string SignBuild(string version, string sha256) => BuildSignature.Sign(_key, version, sha256);

    public PairProof SignPair(ReadOnlySpan<byte> accountKey, ReadOnlySpan<byte> hostDeviceId,
        ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> sidHash, long now) =>
        PairProof.Issue(_key, accountKey, hostDeviceId, nonce, sidHash, now);

    public OwnerProof SignOwner(ReadOnlySpan<byte> sessionId, ReadOnlySpan<byte> accountKey,
        ReadOnlySpan<byte> hostDeviceId, string accountName) =>
        OwnerProof.Issue(_key, sessionId, accountKey, hostDeviceId, accountName);

    /// <summary>
    /// The signer owns the key, so disposing the signer disposes the key.
    /// </summary>
    public void Dispose() => _key.Dispose();
}
