/*
 * Holds the host's per-session limits for redirecting microphone, speaker, camera and printers,
 * each with a default, as an immutable record set through init properties. IsEnabled turns a
 * DeviceKind into its on/off switch and gives false for any kind it does not list. Nothing in the
 * record checks values when it is built, so callers run Validate, which tests each limit against
 * its range and throws ArgumentException on the first one that fails. Time limits are TimeSpan
 * values, and TimeProvider supplies the clock they are measured against.
 */
using System;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// The limits the host applies to device redirection.
/// </summary>
public sealed record DeviceRedirectorOptions
{
    /// <summary>
    /// The most printers one session redirects.
    /// </summary>
    public const int MaxPrintersLimit = 4;

    /// <summary>
    /// Lets the sender capture sound from a microphone the client offers.
    /// </summary>
    public bool MicrophoneEnabled { get; init; } = true;

    /// <summary>
    /// Lets the session play sound through a speaker the client offers.
    /// </summary>
    public bool SpeakerEnabled { get; init; } = true;

    /// <summary>
    /// Lets the receiver see from a camera the client offers.
    /// </summary>
    public bool CameraEnabled { get; init; } = true;

    /// <summary>
    /// Lets print jobs reach a printer the client offers.
    /// </summary>
    public bool PrintersEnabled { get; init; } = true;

    /// <summary>
    /// How many printers of the client one session redirects, 1 to
    /// <see cref="MaxPrintersLimit"/>.
    /// </summary>
    public int MaxPrinters { get; init; } = MaxPrintersLimit;

    /// <summary>
    /// Lets the host ask the client to close a program that is using a device of the
    /// session.
    /// </summary>
    public bool ClientMayCloseCablePrograms { get; init; } = true;

    /// <summary>
    /// The average print rate of one session, in bytes per second; at least 1 KiB.
    /// </summary>
    public int PrintRateBytesPerSecond { get; init; } = 256 * 1024;

    /// <summary>
    /// The largest document a print job may carry, in bytes; at least 1.
    /// </summary>
    public long MaxPrintJobBytes { get; init; } = 256L * 1024L * 1024L;

    /// <summary>
    /// The highest horizontal resolution the host asks the client to capture at;
    /// 16 to 8192.
    /// </summary>
    public int MaxCameraWidth { get; init; } = 1920;

    /// <summary>
    /// The highest vertical resolution the host asks the client to capture at; 16 to
    /// 8192.
    /// </summary>
    public int MaxCameraHeight { get; init; } = 1080;

    /// <summary>
    /// The highest frame rate the host asks the client to capture at; 1 to 255.
    /// </summary>
    public int MaxCameraFps { get; init; } = 30;

    /// <summary>
    /// The highest bit rate the host asks the client to capture at, in kbit/s;
    /// 100 to 100000.
    /// </summary>
    public int MaxCameraBitrateKbps { get; init; } = 4000;

    /// <summary>
    /// How far apart the host asks the client to make keyframes, in milliseconds;
    /// 0 to 65535.
    /// </summary>
    public int CameraKeyframeIntervalMs { get; init; } = 2000;

    /// <summary>
    /// How long a camera stays wanted after its last use; 0 to 60 seconds.
    /// </summary>
    public TimeSpan CameraDemandLinger { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Waits at most this long for a relay to establish its channel.
    /// </summary>
    public TimeSpan CreateTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Waits at most this long for a relay to report its removal.
    /// </summary>
    public TimeSpan RemoveTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Waits at most this long for a printer to report that it paused.
    /// </summary>
    public TimeSpan PauseTimeout { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Waits at most this long for a relay to end after asking it to.
    /// </summary>
    public TimeSpan ShutdownTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long one audio bulk operation may make no measured progress before the
    /// host abandons it.
    /// </summary>
    public TimeSpan BulkProgressTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The time an abandoned audio bulk operation may live in the host.
    /// </summary>
    public TimeSpan BulkAbandonTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Waits at most this long for a print job's result.
    /// </summary>
    public TimeSpan PrintResultTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Waits at most this long for a program to go after it was asked to.
    /// </summary>
    public TimeSpan OccupantExitTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Waits at most this long, from the first request to close a program, for the
    /// program to go; longer than <see cref="OccupantExitTimeout"/>.
    /// </summary>
    public TimeSpan OccupantCloseDeadline { get; init; } = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Waits at least this long between two requests to close the program on one
    /// cable.
    /// </summary>
    public TimeSpan OccupantCloseInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Allows one session this many requests to close programs of its client, counted
    /// over <see cref="OccupantCloseWindow"/>.
    /// </summary>
    public int MaxOccupantClosesPerWindow { get; init; } = 6;

    /// <summary>
    /// The window <see cref="MaxOccupantClosesPerWindow"/> is measured in.
    /// </summary>
    public TimeSpan OccupantCloseWindow { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The clock the time limits are measured with.
    /// </summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;

    /// <summary>
    /// Whether redirection of a device kind is allowed on this host.
    /// </summary>
    public bool IsEnabled(DeviceKind kind) => kind switch
    {
        DeviceKind.Microphone => MicrophoneEnabled,
        DeviceKind.Speaker => SpeakerEnabled,
        DeviceKind.Camera => CameraEnabled,
        DeviceKind.Printer => PrintersEnabled,
        _ => false
    };

    /// <summary>
    /// Checks that the options are usable.
    /// </summary>
    /// <exception cref="ArgumentException">An option is out of range.</exception>
    public void Validate()
    {
        // The checks run in order and stop at the first failure, so ParamName names only the first
        // bad option. For example, with MaxPrinters 0 and MaxCameraFps 0 the exception names
        // MaxPrinters. The default MaxPrinters equals MaxPrintersLimit, which is 4, and that
        // passes because both bounds are inclusive.
        Require(MaxPrinters is >= 1 and <= MaxPrintersLimit, nameof(MaxPrinters),
            $"The printer limit is 1 to {MaxPrintersLimit}.");
        // The floor is 1024 bytes per second. The default 256 * 1024 = 262144 passes, and 1023
        // throws.
        Require(PrintRateBytesPerSecond >= 1024, nameof(PrintRateBytesPerSecond),
            "The print rate is at least 1 KiB per second.");
        // MaxPrintJobBytes is a long, so its default of 256L * 1024L * 1024L = 268435456 bytes is
        // computed without int overflow. Any value of zero or below throws.
        Require(MaxPrintJobBytes >= 1, nameof(MaxPrintJobBytes),
            "The largest document is at least one byte.");
        // Both bounds are inclusive, so 16 and 8192 pass while 15 and 8193 throw. The default
        // width 1920 lies inside.
        Require(MaxCameraWidth is >= 16 and <= 8192, nameof(MaxCameraWidth),
            "The largest camera width is 16 to 8192.");
        // This uses the same inclusive range as the width. The default 1080 passes.
        Require(MaxCameraHeight is >= 16 and <= 8192, nameof(MaxCameraHeight),
            "The largest camera height is 16 to 8192.");
        // 255 passes and 256 throws. The default is 30.
        Require(MaxCameraFps is >= 1 and <= 255, nameof(MaxCameraFps),
            "The highest camera frame rate is 1 to 255.");
        // The underscore in 100_000 is only a digit separator. The default 4000 kbit/s lies inside
        // the range.
        Require(MaxCameraBitrateKbps is >= 100 and <= 100_000, nameof(MaxCameraBitrateKbps),
            "The highest camera bit rate is 100 to 100000 kbit/s.");
        // Zero passes here, unlike the TimeSpan limits below, which must be strictly positive.
        Require(CameraKeyframeIntervalMs is >= 0 and <= 65535, nameof(CameraKeyframeIntervalMs),
            "The keyframe interval is 0 to 65535 ms.");
        // Both ends are inclusive: TimeSpan.Zero and exactly one minute pass, while one minute
        // plus one tick throws.
        Require(CameraDemandLinger >= TimeSpan.Zero
                && CameraDemandLinger <= TimeSpan.FromMinutes(1), nameof(CameraDemandLinger),
            "The time a camera stays wanted after its last use is 0 to 60 seconds.");
        // Each of these time limits must be strictly greater than zero, so TimeSpan.Zero or a
        // negative span throws. OccupantCloseInterval is not in this group and is checked on its
        // own below.
        RequirePositive(CreateTimeout, nameof(CreateTimeout));
        RequirePositive(RemoveTimeout, nameof(RemoveTimeout));
        RequirePositive(PauseTimeout, nameof(PauseTimeout));
        RequirePositive(ShutdownTimeout, nameof(ShutdownTimeout));
        RequirePositive(BulkProgressTimeout, nameof(BulkProgressTimeout));
        RequirePositive(BulkAbandonTimeout, nameof(BulkAbandonTimeout));
        RequirePositive(PrintResultTimeout, nameof(PrintResultTimeout));
        RequirePositive(OccupantExitTimeout, nameof(OccupantExitTimeout));
        RequirePositive(OccupantCloseDeadline, nameof(OccupantCloseDeadline));
        RequirePositive(OccupantCloseWindow, nameof(OccupantCloseWindow));
        // This runs after both values have passed their positive checks. The comparison is strict:
        // with the defaults, 12 s > 5 s passes, but setting both to 5 s throws and names
        // OccupantCloseDeadline.
        Require(OccupantCloseDeadline > OccupantExitTimeout, nameof(OccupantCloseDeadline),
            "The deadline of a request to close a program is longer than the wait for the " +
            "program to go.");
        // Zero is accepted here, unlike the limits checked by RequirePositive.
        Require(OccupantCloseInterval >= TimeSpan.Zero, nameof(OccupantCloseInterval),
            "The interval between two requests to close a program is not negative.");
        // The default of 6 passes. Zero or a negative count throws.
        Require(MaxOccupantClosesPerWindow >= 1, nameof(MaxOccupantClosesPerWindow),
            "A session may make at least one request to close a program in the window.");
    }

    /// <summary>
    /// Every check in Validate goes through this method. It returns quietly when the condition
    /// holds and otherwise throws ArgumentException, with the given message and with ParamName set
    /// to the option's name.
    /// </summary>
    private static void Require(bool condition, string name, string message)
    {
        if (!condition)
        {
            throw new ArgumentException(message, name);
        }
    }

    /// <summary>
    /// Wraps Require with one fixed message, so two failed time limits differ only in ParamName.
    /// </summary>
    private static void RequirePositive(TimeSpan value, string name) =>
        Require(value > TimeSpan.Zero, name, "The time limit must be positive.");
}
