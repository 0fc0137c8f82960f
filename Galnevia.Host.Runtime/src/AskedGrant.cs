/*
 * What an offer that asked the person at the PC was let in with: its purpose, the account and
 * client it came from, the SSH key it offered, and the Windows account it reaches. A grant made by
 * standing trust carries the lease as well, with the client key it was found under and whether it
 * came over another open Windows account.
 */
using Galnevia.Host.Runtime.Trust;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime;

/// <summary>
/// The answer to an asked offer that let it in, handed to the code that serves the offer.
/// </summary>
/// <param name="Purpose">What the offer asked for: "desktop", "ssh", "ssh-key" or "ssh-key-detach".</param>
/// <param name="AccountKey">The asking account's key.</param>
/// <param name="Account">The asking account's name, as shown in the question.</param>
/// <param name="Client">The client's name.</param>
/// <param name="Key">The SSH public key the offer carries, for an "ssh-key" ask; null otherwise.</param>
/// <param name="WindowsUser">The Windows account the grant reaches; empty where none was named.</param>
public sealed record AskedGrant(
    string Purpose,
    string AccountKey,
    string Account,
    string Client,
    SshPublicKeyLine? Key,
    string WindowsUser)
{
    /// <summary>The standing trust the offer was let in by; null when the person at the PC answered.</summary>
    public TrustLease? Trust { get; init; }

    /// <summary>The client key the trust was found under; null without trust.</summary>
    public string? ClientKey { get; init; }

    /// <summary>Whether the trust let the client in over another open Windows account.</summary>
    public bool OverOther { get; init; }

    /// <summary>Whether the grant comes from standing trust rather than an answer.</summary>
    public bool ByTrust => Trust is not null;
}
