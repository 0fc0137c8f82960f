/*
 * Holds the settings of the virtual microphone as an immutable record. The constructor fills in
 * every default, and init setters override only what an object initializer names.
 * MicrophoneCleanUp reads the leftover wait, the retry pause and the retry span from it. It also
 * invokes Tune to take over the backend's state timeout and poll interval.
 */
using Galnevia.Host.Platform.Audio.Microphone;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Where the virtual microphone comes from, and how it is set up.
/// </summary>
public sealed record MicrophoneBackendOptions
{
    /// <summary>The audio buffer used by default, in milliseconds.</summary>
    public const int DefaultBufferMilliseconds = 40;

    /// <summary>
    /// Defaults live here rather than in initializers, and MicrophoneCleanUp falls back to this
    /// constructor whenever it is given no options.
    /// </summary>
    public MicrophoneBackendOptions()
    {
        MakeDefault = true;
        CablePreference = MicrophoneCablePreference.Auto;
        BufferMilliseconds = DefaultBufferMilliseconds;
        RemovalWait = TimeSpan.FromSeconds(15);
        // With a 5 s pause and a 5 min span, the background clean-up makes roughly 60 tries before
        // it logs that the changes stay written down. The span is checked after each try, so a
        // last try can start just before it runs out.
        LeftoverRetryInterval = TimeSpan.FromSeconds(5);
        LeftoverRetryFor = TimeSpan.FromMinutes(5);
        LeftoverWait = TimeSpan.FromSeconds(10);
    }

    /// <summary>Whether the virtual microphone is made the default recording device.</summary>
    public bool MakeDefault { get; init; }

    /// <summary>Decides whether an audio cable driver of the host is used when one is found.</summary>
    public MicrophoneCablePreference CablePreference { get; init; }

    /// <summary>The delay of the audio, in milliseconds.</summary>
    public int BufferMilliseconds { get; init; }

    /// <summary>How long the removal of the virtual microphone waits.</summary>
    internal TimeSpan RemovalWait { get; init; }

    /// <summary>The pause between two tries to give back the changes an earlier streamer left.</summary>
    internal TimeSpan LeftoverRetryInterval { get; init; }

    /// <summary>This long the tries to give back the changes an earlier streamer left go on.</summary>
    internal TimeSpan LeftoverRetryFor { get; init; }

    /// <summary>
    /// How long a microphone start waits for the background clean-up of the changes an earlier streamer
    /// left before going on.
    /// </summary>
    internal TimeSpan LeftoverWait { get; init; }

    /// <summary>Adjusts the options of the microphone backend underneath the virtual microphone.</summary>
    internal Func<GalneviaMicrophoneOptions, GalneviaMicrophoneOptions>? Tune { get; init; }
}
