/*
 * Server notice that a stream's encoded picture size changed while its monitor and content stayed
 * the same; it carries the stream index and new size.
 */
namespace Galnevia.Protocol.Session;

/// <summary>
/// Server to client: a previously-opened stream's encode size changed without its source
/// monitor or visible content changing. In practice this is a BDD transport-profile
/// transition: Standard keeps software overscale and Enhanced lets SCK keep native size.
/// </summary>
/// <param name="Picture">The stream index and its new encoded picture size.</param>
public sealed record StreamScaledMessage(
	StartedMonitor Picture)
	: SessionMessage(SessionMessageType.StreamScaled)
{
	/// <summary>
	/// Shallow clone of the record.
	/// </summary>
	public override StreamScaledMessage Copy() => this with { };
}
