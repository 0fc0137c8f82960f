using System;

namespace Galnevia.Host.Platform.Audio;

/// <summary>One endpoint as it was observed, joinable by <see cref="Id"/>.</summary>
public sealed record PlaybackEndpoint(string Id, string Name, PlaybackEndpointState State = PlaybackEndpointState.Active, bool IsDefault = false,
    SoundFormat? MixFormat = null)
{
}

/// <summary>A mute verdict remembered for an endpoint, with its name and when it was decided.</summary>
public sealed record RememberedVerdict(string EndpointId, string Name, MuteVerdict Verdict, DateTimeOffset DecidedAt);
