/*
 * Checks a session ticket handed to a device against a fixed list of at most two trusted public
 * keys. Check runs its tests in a set order and returns the first failure it finds: keys present,
 * signature, session ID, which seat the ticket names, the host's device, and then the clock
 * window. The signature is tried against each key over the transcript that the ticket rebuilds
 * from its own fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galnevia.Crypto.Tickets;

public enum TicketVerdict
{
    /// <summary>It verifies, and the clock allows it to start now.</summary>
    Ok,

    /// <summary>
    /// Returned when the verifier was built from an empty key list.
    /// </summary>
    NoKeys,
    /// <summary>Signed by a key nobody here has.</summary>
    BadSignature,
    /// <summary>
    /// The ticket was issued for a session ID other than the one passed in.
    /// </summary>
    WrongSession,
    /// <summary>A ticket for the other seat of the session.</summary>
    WrongIdentity,
    /// <summary>A host ticket naming a different device.</summary>
    WrongDevice,
    /// <summary>It was good to start in, and now it isn't.</summary>
    Expired,
    /// <summary>Its window opens in the future by more than the clocks allow.</summary>
    NotYetValid
}

/// <summary>
/// What a device does with a ticket handed to it: signature first, because nothing else is
/// to be believed before that.
/// </summary>
public sealed class TicketVerifier
{
    /// <summary>
    /// The constructor rejects longer lists. An empty list is allowed, but every Check then returns
    /// NoKeys.
    /// </summary>
    private const int MaxKeys = 2;

    private readonly IdentityPublicKey[] _keys;

    public TicketVerifier(IReadOnlyList<IdentityPublicKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (keys.Count > MaxKeys)
            throw new ArgumentException($"Tickets are checked with at most {MaxKeys} keys.",
                nameof(keys));
        // The keys are copied, so later changes to the caller's list can't change which keys are
        // trusted.
        _keys = keys.ToArray();
    }

    public IReadOnlyList<IdentityPublicKey> Keys => Array.AsReadOnly(_keys);

    /// <param name="hostDeviceId">Empty when this is the client checking its own ticket;
    /// otherwise the UUID this device claims to be, and the ticket must be naming it.</param>
    public TicketVerdict Check(SessionTicket ticket, ReadOnlySpan<byte> sessionId,
        IdentityPublicKey self, ReadOnlySpan<byte> hostDeviceId, long serverNow,
        int skewSeconds = 300)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(self);
        ArgumentOutOfRangeException.ThrowIfNegative(skewSeconds);
        if (_keys.Length == 0) return TicketVerdict.NoKeys;
        if (!IsSigned(ticket)) return TicketVerdict.BadSignature;
        if (!sessionId.SequenceEqual(ticket.SessionId.Span)) return TicketVerdict.WrongSession;

        // A non-empty device ID marks the caller as the host, so self is compared with
        // HostIdentity. Otherwise it is compared with ClientIdentity.
        bool host = !hostDeviceId.IsEmpty;
        if (self != (host ? ticket.HostIdentity : ticket.ClientIdentity))
            return TicketVerdict.WrongIdentity;
        if (host && !hostDeviceId.SequenceEqual(ticket.HostDeviceId.Span))
            return TicketVerdict.WrongDevice;

        // The start window is what makes the ticket good for one connection rather than a
        // day. It ends quite soon (two minutes in practice).
        if (serverNow > ticket.StartBy + skewSeconds) return TicketVerdict.Expired;
        // With skew 300, IssuedAt 1000 and StartBy 1120, a serverNow above 1420 is Expired and one
        // below 700 is NotYetValid. Everything from 700 to 1420 inclusive passes.
        if (serverNow < ticket.IssuedAt - skewSeconds) return TicketVerdict.NotYetValid;
        return TicketVerdict.Ok;
    }

    private bool IsSigned(SessionTicket ticket)
    {
        // The transcript is built once and then tried against each key. A match with any one key
        // counts as signed.
        byte[] signed = ticket.BuildSignedTranscript();
        foreach (var key in _keys)
        {
            if (key.Verify(signed, ticket.Signature))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A shared verifier trusting TicketKeys.BuiltIn. Its construction fails if that list holds
    /// more than two keys.
    /// </summary>
    public static TicketVerifier BuiltIn { get; } = new(TicketKeys.BuiltIn);
}
