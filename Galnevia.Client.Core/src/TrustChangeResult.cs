using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>
/// The client-facing view of the host's `trust_change_result` reply to a
/// `trust_grant`/`trust_revoke`/`trust_close_sessions` request.
/// </summary>
/// <param name="Status">Done, or why not.</param>
/// <param name="Text">The host's human-readable status line.</param>
/// <param name="Account">The Windows account affected; <c>null</c> on an error.</param>
/// <param name="Closed">Paired devices that were sent `bye` — revoke and close-sessions.</param>
/// <param name="Keys">SSH keys removed from <c>authorized_keys</c> — revoke only.</param>
public sealed record TrustChangeResult(
    TrustStatus Status,
    string Text,
    string Account,
    int Closed,
    int Keys);
