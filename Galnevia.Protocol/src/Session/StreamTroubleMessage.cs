/*
 * Server report of a stream's health, as a byte stream id (0 to 255) and a trouble kind. Kind None
 * signals recovery, so the client learns of it directly instead of inferring it from frames. On
 * receipt the client asks for a fresh IDR for that stream.
 */
namespace Galnevia.Protocol.Session;

/// <summary>
/// Server to client: a stream is healthy again (<see cref="StreamTroubleKind.None"/>) or is in
/// some degraded state as identified by <paramref name="Kind"/>
/// (now <see cref="StreamTroubleKind.Legacy"/> or <see cref="StreamTroubleKind.Resolution"/>).
/// The server sends it both when SDR -> HDR swap trouble is detected and when a previously
/// flagged stream's source monitor resizes and the cause is gone (the recapture-reset success
/// path), so the client never has to infer recovery from frames alone. The client refetches
/// that stream's IDR so it shows a clean frame immediately.
/// </summary>
/// <param name="StreamId">The stream reporting.</param>
/// <param name="Kind">The stream trouble state.</param>
public sealed record StreamTroubleMessage(byte StreamId, StreamTroubleKind Kind) : SessionMessage(SessionMessageType.StreamTrouble)
{
	/// <summary>
	/// Shallow clone; both members are value types.
	/// </summary>
	public override StreamTroubleMessage Copy() => this with { };
}
