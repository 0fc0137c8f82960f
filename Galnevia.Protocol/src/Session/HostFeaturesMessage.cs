/*
 * Wraps the feature set a host offers as a session message.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Galnevia.Protocol.Session;

public sealed record HostFeaturesMessage(
    HostFeatures Features
) : SessionMessage(SessionMessageType.HostFeatures)
{
    public override HostFeaturesMessage Copy() => this with { };
}
