/*
 * Defines the signaling records for session negotiation, each passing a fixed type string such as
 * "session.offer" to the SignalingMessage base constructor. SessionOfferSignal is written out by
 * hand, but it mirrors a positional record: its constructor and Deconstruct take the same nine
 * values in the same order, and each value is stored in an init property. A SessionAsk can travel
 * inside an offer. The yield and answer records stay positional.
 */

namespace Galnevia.Protocol.Signaling;

/// <summary>
/// A host's ask to be held for a session: the account, the number of seconds, and optional
/// purpose, SSH key and account key. The server replies with <see cref="SessionAskingSignal"/>.
/// </summary>
public sealed record SessionAsk(
    string Account,
    int Seconds,
    string? Purpose = null,
    string? SshKey = null,
    string? AccountKey = null
)
{
    /// <summary>
    /// Renders the key-bearing ask without echoing SSH key material into diagnostic logs.
    /// </summary>
    public override string ToString() => SshKey is null ? nameof(SessionAsk) : $"{nameof(SessionAsk)} <key>";
}

public sealed record SessionOfferSignal : SignalingMessage
{
    /// <summary>
    /// The first six parameters are required. Ask, Ticket and Owner default to null, so older call
    /// sites that pass only six arguments still compile.
    /// </summary>
    public SessionOfferSignal(
        SessionId SessionId,
        string ClientName,
        string ClientIdentityKey,
        string ConnectKey,
        SessionToken RendezvousToken,
        SessionToken RelayToken,
        SessionAsk? Ask = null,
        string? Ticket = null,
        string? Owner = null
    ) : base("session.offer")
    {
        // The this prefix is needed because each parameter shares its property's name; without it
        // the assignment would target the parameter and leave the property at its default.
        this.SessionId = SessionId;
        this.ClientName = ClientName;
        this.ClientIdentityKey = ClientIdentityKey;
        this.ConnectKey = ConnectKey;
        this.RendezvousToken = RendezvousToken;
        this.RelayToken = RelayToken;
        this.Ask = Ask;
        this.Ticket = Ticket;
        this.Owner = Owner;
    }

    public SessionId SessionId { get; init; }

    public string ClientName { get; init; }

    public string ClientIdentityKey { get; init; }

    public string ConnectKey { get; init; }

    /// <summary>
    /// Two separate tokens are carried, one for rendezvous and one for relay, and neither is
    /// nullable.
    /// </summary>
    public SessionToken RendezvousToken { get; init; }

    public SessionToken RelayToken { get; init; }

    /// <summary>The holder's ask, if present.</summary>
    public SessionAsk? Ask { get; init; }

    /// <summary>The ticket string, if present.</summary>
    public string? Ticket { get; init; }

    /// <summary>The owner of this session, if present.</summary>
    public string? Owner { get; init; }

    /// <summary>
    /// This keeps the constructor's parameter order so that positional patterns such as var (id,
    /// name, ...) = offer bind correctly. A new property must be added here and to the constructor
    /// in the same position.
    /// </summary>
    public void Deconstruct(
        out SessionId SessionId,
        out string ClientName,
        out string ClientIdentityKey,
        out string ConnectKey,
        out SessionToken RendezvousToken,
        out SessionToken RelayToken,
        out SessionAsk? Ask,
        out string? Ticket,
        out string? Owner
    )
    {
        SessionId = this.SessionId;
        ClientName = this.ClientName;
        ClientIdentityKey = this.ClientIdentityKey;
        ConnectKey = this.ConnectKey;
        RendezvousToken = this.RendezvousToken;
        RelayToken = this.RelayToken;
        Ask = this.Ask;
        Ticket = this.Ticket;
        Owner = this.Owner;
    }
}

/// <summary>
/// This record is keyed by a string RequestId rather than a SessionId, and For is optional.
/// </summary>
public sealed record SessionAskingSignal(string RequestId, int Seconds, string? For = null)
    : SignalingMessage("session.asking");

public sealed record SessionYieldSignal(SessionId SessionId, int Seconds)
    : SignalingMessage("session.yield");

/// <summary>
/// Yield is a plain bool that answers a SessionYieldSignal for the same SessionId.
/// </summary>
public sealed record SessionYieldAnswerSignal(SessionId SessionId, bool Yield)
    : SignalingMessage("session.yield.answer");

/// <summary>
/// The connecting client's answer to a <see cref="SessionOfferSignal"/>: accepted, or
/// declined (with a reason).
/// </summary>
/// <remarks>
/// Two further answer fields may ride an answer (both default to <see langword="null"/>):
/// <see cref="Trusted"/> and <see cref="TrustScope"/>.
/// </remarks>
public sealed record SessionAnswerSignal(
    SessionId SessionId,
    bool Accepted,
    string? Reason = null,
    bool? Trusted = null,
    string? TrustScope = null
) : SignalingMessage("session.answer");
