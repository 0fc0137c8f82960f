/*
 * Declares the signalling messages as positional sealed records, each passing its own fixed
 * SignalingTypes name to the SignalingMessage base, so the type tag follows from which record is
 * built and is never a caller argument. Positional parameters become public properties; only
 * HostTrustSignal's Scope carries an explicit JsonPropertyName. TrustScopes and SessionPurposes
 * hold the string values that those records carry in Scope and Purpose. Their exact,
 * case-sensitive pattern checks let callers validate an incoming value and, for purposes, sort it
 * into a session kind or default it.
 */
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

// --- Host trust -----------------------------------------------------------

/// <summary>
/// host.trust — the host tells the Worker (best effort, fire-and-forget) to add or remove a
/// client's key from trusted_clients. Only a host provisioned under the pairing flow may send it
/// (it carries the host's server-minted, account-bound HostToken). The host holds the key list
/// authoritatively; this is the fast path so the allowlist picks up a change in seconds rather
/// than on the Worker's database cache. Wire: {"type":"host.trust","action":"add"|"remove","accountKey":"<0-9A-Z…>","account":"Name","client":"Name"}.
/// </summary>
public sealed record HostTrustSignal(
        string Action,
        string AccountKey,
        string Account,
        string Client,
        // "device" or "account" (default device). A host that carries this field tells the Worker
        // which allowlist the add/remove targets.
        [property: JsonPropertyName("scope")] string? Scope = null) :
    SignalingMessage(SignalingTypes.HostTrust);

/// <summary>Values for <see cref="HostTrustSignal.Scope"/>; kept as constants so callers can't typo them.</summary>
public static class TrustScopes
{
    public const string Device = "device";
    public const string Account = "account";

    /// <summary>
    /// Matches by exact, case-sensitive string, so "device" is known and "Device" is not. Null
    /// returns false, so an omitted scope, which the record defaults to null, fails this check; a
    /// caller that treats a missing scope as device must test for null apart from this call.
    /// </summary>
    public static bool IsKnown(string? scope) => scope is Device or Account;
}

// --- Client <-> Worker present (NO session gate) --------------------------

/// <summary>
/// client.hello — sent by a client immediately on connection, SAYING who it is (no identity data
/// is trusted before this message). <c>AccessToken</c> is the one non-negotiable and is checked
/// first; <c>IdentityKey</c> is the crypto key the host trusts; <c>ClientName</c> is whatever
/// friendly identifier the client chooses; <c>DeviceId</c> and <c>AppVersion</c> are optional.
/// Wire: {"type":"client.hello","accessToken":"...","identityKey":"<0-9A-Z…>","clientName":"Name","deviceId":"<0-9A-Z…>","appVersion":"1.2.3"}.
/// </summary>
public sealed record ClientHelloSignal(
        string AccessToken,
        string IdentityKey,
        string ClientName,
        // The client's stable device id. Optional: older clients omit it and the Worker keys
        // them by identityKey alone.
        string? DeviceId = null,
        string? AppVersion = null) :
    SignalingMessage(SignalingTypes.ClientHello);

/// <summary>
/// client.welcome — the Worker's acceptance of a client.hello. Carries <c>UdpEndpoint</c> (the
/// machine's "127.0.0.1:37122" — the very same value the host later hands out in host.session
/// once a session starts) and, optionally, <c>Now</c> (the Worker's current time, epoch
/// seconds). It deliberately does NOT carry the Worker's own signing key: a client trusts a key
/// only after reading the token, user and identity key off the screen of a single-use URL the
/// host authorized (account.open/ssh.open), which also spares the client a permanent
/// "Worker says..." prompt.
/// </summary>
public sealed record ClientWelcomeSignal(
        string UdpEndpoint,
        // The Worker's current time, epoch seconds. Optional: present on welcomes from a Worker
        // with token expiry enabled, absent from a legacy Worker that never reads the clock.
        long? Now = null) :
    SignalingMessage(SignalingTypes.ClientWelcome);

/// <summary>
/// client.rejected — the Worker's refusal of a client.hello. ALWAYS sent before the Worker
/// closes, so every refusal says why (bad token, identity key missing or present but not
/// syntactically valid, no GALNEVIA_ACCESS_TOKEN configured, unsupported protocol version,
/// token expired). <c>Reason</c> is a stable machine-readable token the client branches on
/// instead of parsing the English; <c>Minimum</c> and <c>Latest</c> spell out a protocol
/// mismatch.
/// </summary>
public sealed record ClientRejectedSignal(
        string Reason,
        string Minimum,
        string? Latest = null) :
    SignalingMessage(SignalingTypes.ClientRejected);

/// <summary>
/// session.request — the client's business: "I want capture from THIS device". A client holds
/// exactly ONE desktop session and at most ONE SSH session at a time (the older frame model is
/// always one session per client; a stream client adds a desktop and an SSH session on the same
/// connection). The purpose is what names which: desktop purposes (<see cref="SessionPurposes.Desktop"/>
/// and none, which this protocol never sends) share the desktop, <see cref="SessionPurposes.IsSsh"/>
/// purposes share the SSH; a request while its kind is still held re-sends the session id
/// unchanged. <c>RequestId</c> carries the client's app-assigned n-th-request tag — minted
/// ASCENDING (1, 2, 3…) on each client per distinct purpose, later transitioned with the same
/// id: the tag is echoed verbatim on every response, and the client applies a per-purpose
/// ascending-id filter to drop responses addressed to anything but its CURRENT request, so the
/// numbering is contractual. Legacy flat frames omit it and the echo is then omitted too;
/// current stream requests always carry it. <c>Purpose</c> omitted or <see cref="SessionPurposes.Desktop"/> is a desktop stream;
/// <see cref="SessionPurposes.Ssh"/> opens a relayed login shell (Termius/iTerm2 negotiations
/// may be multiplexed inside it, host-side). <c>SshKey</c> is the client's session-scoped
/// returning-device SSH public key, enrolled authenticated at session establishment — null
/// when the client has none to offer. Wire: {"type":"session.request","deviceId":"<0-9A-Z…>","requestId":"R1","purpose":"ssh","sshKey":"ssh-ed25519 …"}.
/// </summary>
public sealed record SessionRequestSignal(
        string DeviceId,
        string? RequestId = null,
        string? Purpose = null,
        string? SshKey = null) :
    SignalingMessage(SignalingTypes.SessionRequest);

/// <summary>Values for <see cref="SessionRequestSignal.Purpose"/> and the ssh response's purpose field.</summary>
public static class SessionPurposes
{
    /// <summary>
    /// Of maps a null purpose to this value, so an omitted purpose and an explicit "desktop" end up
    /// as the same string.
    /// </summary>
    public const string Desktop = "desktop";
    public const string Ssh = "ssh";
    /// <summary>
    /// This is a purpose value, distinct from the SshKey property on SessionRequestSignal. IsSsh
    /// counts it in the SSH kind along with Ssh and SshKeyDetach.
    /// </summary>
    public const string SshKey = "ssh-key";
    /// <summary>Drop a credentialed peer's enrolled key.</summary>
    public const string SshKeyDetach = "ssh-key-detach";
    /// <summary>
    /// Trust passes IsKnown but is absent from IsSsh, so IsSsh("trust") returns false.
    /// </summary>
    public const string Trust = "trust";

    /// <summary>
    /// Unlike TrustScopes.IsKnown, this check accepts null, which covers a request that omits the
    /// purpose. Matching is exact and case-sensitive, so "SSH" or "Desktop" return false.
    /// </summary>
    public static bool IsKnown(string? purpose) =>
        purpose is null or Desktop or Ssh or SshKey or SshKeyDetach or Trust;

    /// <summary>The session KIND a purpose belongs to: every SSH-family purpose is one stream.</summary>
    public static bool IsSsh(string? purpose) =>
        purpose is Ssh or SshKey or SshKeyDetach;

    /// <summary>
    /// Only null is replaced. Of(null) gives "desktop", while Of("ssh") and even an unknown "foo"
    /// come back unchanged, so this method does no validation; IsKnown is the check that rejects
    /// unknown values.
    /// </summary>
    public static string Of(string? purpose) => purpose ?? Desktop;
}
