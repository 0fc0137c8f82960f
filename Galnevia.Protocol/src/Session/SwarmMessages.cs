/*
 * Declares the session-lifecycle messages of the swarm wire that travel only as JSON, through the
 * SessionType discriminator of SessionMessage: the monitor hotplug notice, the sign-in and room
 * requests with their results, the server's description of itself and the move of a session to a
 * new id. The binary codec has no arm for them. Each passes its own SessionMessageType up through
 * the base constructor and implements Copy with an empty 'with' expression.
 */
namespace Galnevia.Protocol.Session;

/// <summary>
/// Server to client: a monitor was plugged in or removed, and these are the monitors the server
/// now captures.
/// </summary>
/// <param name="Monitors">Every monitor the server captures after the change.</param>
public sealed record HotplugMessage(IReadOnlyList<StartedMonitor> Monitors)
	: SessionMessage(SessionMessageType.Hotplug)
{
	/// <summary>Shallow clone; the list is shared with the original.</summary>
	public override HotplugMessage Copy() => this with { };
}

/// <summary>Client to server: the client signs in to the swarm with its access token.</summary>
/// <param name="Token">The client's access token.</param>
public sealed record AuthMessage(string Token) : SessionMessage(SessionMessageType.Auth)
{
	public override AuthMessage Copy() => this with { };
}

/// <summary>Server to client: the answer to an <see cref="AuthMessage"/>.</summary>
/// <param name="Accepted">True when the token was accepted.</param>
/// <param name="Text">Why the token was refused, or empty.</param>
public sealed record AuthResultMessage(bool Accepted, string Text)
	: SessionMessage(SessionMessageType.AuthResult)
{
	public override AuthResultMessage Copy() => this with { };
}

/// <summary>Client to server: join the named room that the client's peers meet in.</summary>
/// <param name="Room">The room's name.</param>
public sealed record RoomMessage(string Room) : SessionMessage(SessionMessageType.Room)
{
	public override RoomMessage Copy() => this with { };
}

/// <summary>Server to client: the answer to a <see cref="RoomMessage"/>.</summary>
/// <param name="Joined">True when the client is now in the room.</param>
/// <param name="Text">Why the room was refused, or empty.</param>
public sealed record RoomResultMessage(bool Joined, string Text)
	: SessionMessage(SessionMessageType.RoomResult)
{
	public override RoomResultMessage Copy() => this with { };
}

/// <summary>Server to client: what the server is, sent once the client has signed in.</summary>
/// <param name="Version">The server's version.</param>
/// <param name="Features">The features the server offers.</param>
public sealed record ServerInfoMessage(string Version, HostFeatures Features)
	: SessionMessage(SessionMessageType.ServerInfo)
{
	public override ServerInfoMessage Copy() => this with { };
}

/// <summary>Server to client: the session goes on under another id, which later messages name.</summary>
/// <param name="SessionId">The session's new id.</param>
public sealed record RemapSessionMessage(SessionId SessionId)
	: SessionMessage(SessionMessageType.RemapSession)
{
	public override RemapSessionMessage Copy() => this with { };
}
