/*
 * Server notice that a stream's source monitor changed physical size and is now captured and
 * encoded at new dimensions. It carries the stream's unchanged index together with its full new
 * geometry. The client can then move or resize its window straight away, even for a paused stream
 * that sends no frames from which to detect the change.
 */
namespace Galnevia.Protocol.Session;

/// <summary>
/// Server to client: a previously-opened stream's source monitor has been physically
/// resized, and the server has recaptured and now encodes at a different pixel size than
/// it announced. Sent on the existing session connection (the swarm's only
/// server-to-client control direction) so the client can reposition its window once,
/// rather than rediscovering the same change from its own first decoded frame of the new
/// geometry -- which closed-over capture infrastructure made both slow and fragile, and
/// which also matters for a stream currently paused out of the settled session max
/// (see <see cref="OpenStreamMessage.Scale"/>), with no frames flowing at all to notice
/// the new geometry from.
/// </summary>
/// <param name="Monitor">The stream (still the same <see cref="StartedMonitor.Index"/>, so an already-open client stream's routing is unaffected -- this is purely informational) and its full new geometry.</param>
public sealed record MonitorResizedMessage(
	StartedMonitor Monitor)
	: SessionMessage(SessionMessageType.MonitorResized)
{
	/// <summary>
	/// Shallow clone; the StartedMonitor value is carried over as is.
	/// </summary>
	public override MonitorResizedMessage Copy() => this with { };
}
