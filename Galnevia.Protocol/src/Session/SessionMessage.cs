/*
 * Declares the polymorphic JSON contract for session-phase messages, where every concrete message
 * is a record deriving from one abstract base. The serializer writes and reads a "SessionType"
 * discriminator whose string is the name of the matching SessionMessageType member, so renaming an
 * enum member changes the wire value. An unlisted subclass is serialized with the base contract
 * instead of throwing. Each subclass passes its own enum value up through the base constructor and
 * implements Copy with an empty record 'with' expression.
 */
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Session;

/// <summary>
/// Base for session-lifecycle messages on the swarm wire. The session is one logical
/// connection that may carry many concurrently-streamed monitors, so it has more detailed
/// messages than <see cref="ControlMessage"/>: announce what it captures, request monitors,
/// subscribe to a scale, and mirror the client's quality strategy back to it.
/// </summary>
[JsonDerivedType(typeof(StartSessionMessage), nameof(SessionMessageType.StartSession))]
[JsonDerivedType(typeof(QualityMessage), nameof(SessionMessageType.Quality))]
[JsonDerivedType(typeof(FeaturesMessage), nameof(SessionMessageType.Features))]
[JsonDerivedType(typeof(MonitorScaleMessage), nameof(SessionMessageType.MonitorScale))]
[JsonDerivedType(typeof(MonitorResizedMessage), nameof(SessionMessageType.MonitorResized))]
[JsonDerivedType(typeof(StreamScaledMessage), nameof(SessionMessageType.StreamScaled))]
[JsonDerivedType(typeof(StreamTroubleMessage), nameof(SessionMessageType.StreamTrouble))]
[JsonDerivedType(typeof(HotplugMessage), nameof(SessionMessageType.Hotplug))]
[JsonDerivedType(typeof(AuthMessage), nameof(SessionMessageType.Auth))]
[JsonDerivedType(typeof(AuthResultMessage), nameof(SessionMessageType.AuthResult))]
[JsonDerivedType(typeof(RoomMessage), nameof(SessionMessageType.Room))]
[JsonDerivedType(typeof(RoomResultMessage), nameof(SessionMessageType.RoomResult))]
[JsonDerivedType(typeof(ServerInfoMessage), nameof(SessionMessageType.ServerInfo))]
[JsonDerivedType(typeof(RemapSessionMessage), nameof(SessionMessageType.RemapSession))]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "SessionType", IgnoreUnrecognizedTypeDiscriminators = true, UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FallBackToBaseType)]
public abstract record SessionMessage
{
	/// <summary>
	/// Protected so only subclasses set the type; each passes a constant, so Type always matches
	/// the concrete record.
	/// </summary>
	protected SessionMessage(SessionMessageType type)
	{
		Type = type;
	}

	/// <summary>
	/// Get-only and assigned only in the constructor, so it is not taken from the JSON
	/// discriminator.
	/// </summary>
	public SessionMessageType Type { get; }

	/// <summary>
	/// Subclasses return their own type via covariant overrides; 'with { }' makes a shallow
	/// member-wise clone, so reference-typed members are shared with the original.
	/// </summary>
	public abstract SessionMessage Copy();
}
