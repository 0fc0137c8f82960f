/*
 * Tells the server which codecs the client can decode, carried as one ClientFeatures value.
 */
namespace Galnevia.Protocol.Session;

/// <summary>
/// Client to server: the client's decoder codec set.
/// </summary>
/// <param name="Features">The client's decoder codec set.</param>
public sealed record FeaturesMessage(
	ClientFeatures Features)
	: SessionMessage(SessionMessageType.Features)
{
	public override FeaturesMessage Copy() => this with { };
}
