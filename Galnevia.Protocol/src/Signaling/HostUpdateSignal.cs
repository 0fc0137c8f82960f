using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

/// <summary>
/// Client-&gt;host: pull the logged-in account's settings now. The host reads
/// them and answers with <c>client.update</c>. This works whether the account
/// was chosen before the peer connection was opened (right after login) or
/// after the session went live (mid-session).
/// </summary>
/// <remarks>
/// Arrives on the <i>signaling</i> channel, which is never shared with a
/// media-only client. It carries no client id on purpose: the channel
/// carries exactly one account's messages, and the host already resolved
/// which account that is when it negotiated this <i>instance</i> connection.
/// <para>
/// <paramref name="RequestId"/> echoes into the matching
/// <see cref="ClientUpdateSignal"/> so the dialog shows progress immediately;
/// it correlates nothing else.
/// </para>
/// </remarks>
public sealed record HostUpdateSignal(
    [property: JsonPropertyName("requestId")]
    string RequestId
) : SignalingMessage("host.update");
