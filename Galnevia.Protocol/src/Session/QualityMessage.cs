/*
 * Sends the client's sizing strategy, so the server can compute encode sizes with the same policy
 * the client applies.
 */
namespace Galnevia.Protocol.Session;

/// <summary>
/// Client to server: mirror of <see cref="ControlMessage"/>'s strategy, so the server
/// computes its next encoded size the same way the client will.
/// </summary>
/// <param name="Strategy">The client's chosen sizing policy.</param>
public sealed record QualityMessage(
	QualityStrategy Strategy)
	: SessionMessage(SessionMessageType.Quality)
{
	public override QualityMessage Copy() => this with { };
}
