namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>How to put Galnevia's sound where an application can record it.</summary>
public sealed record GalneviaMicrophoneOptions
{
    /// <summary>The buffer asked for by default, in milliseconds.</summary>
    public const int DefaultBufferMilliseconds = 40;

    /// <summary>Whether to put Galnevia's cable in front of recording applications and
    /// restore an application's choice when it stops ranking the cables.</summary>
    public bool MakeDefault { get; init; } = true;

    /// <summary>What to use when more than one microphone choice is free to us.</summary>
    public MicrophoneCablePreference CablePreference { get; init; } = MicrophoneCablePreference.GalneviaDriver;

    /// <summary>How large a buffer the feed's stream is asked for; <c>0</c> or less asks for
    /// the least the stream allows.</summary>
    public int BufferMilliseconds { get; init; } = DefaultBufferMilliseconds;

    /// <summary>How long an endpoint has to change state when the opening switches an
    /// endpoint itself.</summary>
    public TimeSpan StateTimeout { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>How often the switching looks again while it waits for an endpoint.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(50);

    /// <summary>How often the watching checks the endpoints the system might not announce.</summary>
    public TimeSpan WatchInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How long disposing waits for the watch of the endpoints to end.</summary>
    public TimeSpan EndTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How the player behind the feed waits and what it does about what it is given.</summary>
    /// <remarks>Its <c>Log</c> is left out and the log of the microphone is used, so that the
    /// player's account stands next to the account of the microphone.</remarks>
    public FeedPlayerOptions? Player { get; init; }

    /// <summary>What times the endpoint switch takes; the system is asked for real times when
    /// this is left out.</summary>
    public TimeProvider? Clock { get; init; }

    /// <summary>What to tell a person about what is being done; used for the endpoint switch,
    /// the watching and the player.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>What to do before anything is changed about the endpoints; <c>null</c> for
    /// nothing.</summary>
    public Action? BeforeChange { get; init; }
}
