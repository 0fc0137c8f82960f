namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// An endpoint and whether a session is open on it.
/// </summary>
/// <param name="ProcessId">The process the session belongs to.</param>
/// <param name="State">The state of the session.</param>
/// <param name="IsSystemSounds">Whether the session is the system sounds session.</param>
public sealed record EndpointSession(int ProcessId,
                                     EndpointSessionState State,
                                     bool IsSystemSounds = false);
