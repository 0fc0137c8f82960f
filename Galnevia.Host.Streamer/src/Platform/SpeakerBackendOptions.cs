/*
 * Gathers the speaker backend's settings in one record whose properties can be set only when an
 * instance is created, so a caller changes a setting by making a new instance with a with
 * expression. The timing settings are spans with their defaults written beside them. Two pairs set
 * a first wait and a ceiling for the next look at the mute: 5 s up to 30 s after a failure, and 30
 * s up to 5 min after an inconclusive look.
 */
using Galnevia.Host.Platform.Audio;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The settings of the one-session speaker backend.
/// </summary>
internal sealed record SpeakerBackendOptions
{
    /// <summary>Mutes the machine's sound output while a session holds the speaker.</summary>
    public bool MuteOutput { get; init; } = true;
    /// <summary>
    /// Capture, Check and Mute have no initializer, so an instance made without them holds the
    /// default value of each type. Record equality compares them along with every other setting.
    /// </summary>
    public SoundCaptureOptions Capture { get; init; }
    public ToneCheckOptions Check { get; init; }
    public OutputMuteOptions Mute { get; init; }

    /// <summary>The deadline on the first look of a session.</summary>
    public TimeSpan FirstLookTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long the unmute on a pause is waited for.</summary>
    public TimeSpan PauseUnmuteWait { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>How long until the next look at the mute after one that failed.</summary>
    public TimeSpan MuteRetryAfterFailure { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>The ceiling of that wait.</summary>
    public TimeSpan MuteRetryMaxAfterFailure { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long until the next look at the mute after one whose outcome was inconclusive.</summary>
    public TimeSpan MuteRetryAfterInconclusive { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The ceiling of that wait.</summary>
    public TimeSpan MuteRetryMaxAfterInconclusive { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>How long the output must be quiet before the check goes out.</summary>
    public TimeSpan QuietBeforeCheck { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How often a recovery, put off because a session had not gone, looks again.</summary>
    public TimeSpan LeftoverRetryInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long one such recovery waits to be done before it is given up on.</summary>
    public TimeSpan LeftoverRetryFor { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>How long the leftover steps may take before the step moves on.</summary>
    public TimeSpan LeftoverWait { get; init; } = TimeSpan.FromSeconds(3);
}
