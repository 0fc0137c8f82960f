/*
 * Records for what the operator's panel displays per session: identity, shared features, and link
 * details present only while a stream runs.
 */
using Galnevia.Protocol;

namespace Galnevia.Host.Core;

/// <summary>
/// One session as the operator's panel shows it: who, from where,
/// since when.
/// </summary>
public sealed record SessionPanelContent(
    SessionId SessionId, string Account, string ClientName, DateTimeOffset Since);

/// <summary>
/// What this session's client shares with the host, as the operator's
/// panel shows it: sound, clipboard, and — while a stream runs — the
/// session's own fps and link line.
/// </summary>
public readonly record struct SessionSharing(
    bool Sound, bool Clipboard, SessionLinkLine? Link = null);

/// <summary>
/// Fps may be null even when a link line exists, while round-trip time is always given.
/// </summary>
public readonly record struct SessionLinkLine(
    bool ThroughServer, int? Fps, int RoundTripMs);
