/*
 * Records holding init-only settings for a diagnostic recorder. The options record combines the
 * required session identity and stream list with optional limits, and its internal Validate method
 * checks them all, throwing on the first rule broken. The defaults are a thirty-second duration,
 * 256 queued items, 16 MiB of queued bytes and a 512 MiB file cap, and each lies inside the ranges
 * Validate accepts.
 */
using System.Diagnostics.CodeAnalysis;

namespace Galnevia.Media.Diagnostics;

/// <summary>Describes one video stream in outgoing diagnostic media units.</summary>
public sealed record DiagnosticVideoStream(byte Id, int Width, int Height);

/// <summary>
/// Configures a bounded diagnostic recording. Recording keeps only the requested duration and at
/// most the requested byte/item queue, so a failed or interrupted run cannot grow without limit.
/// </summary>
public sealed record DiagnosticRecordingOptions
{
    /// <summary>Gets the largest encoded access unit accepted by a diagnostic recorder.</summary>
    public const int MaximumAccessUnitBytes = 8 * 1024 * 1024;

    /// <summary>Gets the directory receiving generated side-specific files.</summary>
    public required string Directory { get; init; }
    /// <summary>Gets the pseudonymous shared session identifier.</summary>
    public required Guid PairId { get; init; }
    /// <summary>Gets whether the session belongs to the sender or receiver.</summary>
    public required DiagnosticRecordingSide Side { get; init; }
    /// <summary>Gets this side's monotonic clock origin in microseconds.</summary>
    public required long ClockOriginMicros { get; init; }
    /// <summary>Gets the locally observed wall-clock start time.</summary>
    public required DateTimeOffset StartedUtc { get; init; }
    /// <summary>Gets configured video streams used to classify recorded data.</summary>
    public required IReadOnlyList<DiagnosticVideoStream> Streams { get; init; }
    /// <summary>Gets whether classification uses capture or render frame ids.</summary>
    public DiagnosticVideoTimeline VideoTimeline { get; init; } = DiagnosticVideoTimeline.Capture;
    /// <summary>Gets whether gaps in the selected timeline are counted as drops.</summary>
    public bool RequireContiguousFrameIds { get; init; } = true;
    /// <summary>Gets the recording duration. It must not exceed thirty seconds.</summary>
    public TimeSpan Duration { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>Gets whether explicitly negotiated system-audio frames should be recorded.</summary>
    public bool SystemAudio { get; init; } = true;
    /// <summary>Gets the maximum records waiting for the writer, including both media directions.</summary>
    public int QueueItems { get; init; } = 256;
    /// <summary>Gets the maximum queued media payload plus fixed per-record overhead.</summary>
    public int QueueBytes { get; init; } = 16 * 1024 * 1024;
    /// <summary>Gets the maximum file size after which recording stops before breaking a record apart.</summary>
    public long MaximumFileBytes { get; init; } = 512L * 1024 * 1024;
    /// <summary>Gets the clock used to start and stop the bounded recording.</summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
    /// <summary>Gets the provider timestamp used as this side's media clock origin.</summary>
    public long? StartTimestamp { get; init; }
    /// <summary>Gets a last-moment permission check evaluated for every record; false discards it.</summary>
    public Func<bool>? CanPersistMedia { get; init; }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure. On success it returns nothing, so
    /// values are only known to be in range after it has been called.
    /// </summary>
    internal void Validate()
    {
        // A null, empty or whitespace-only directory throws here.
        ArgumentException.ThrowIfNullOrWhiteSpace(Directory);
        // Enum.IsDefined rejects integers cast to either enum that match no declared member. A
        // clock origin of exactly zero passes.
        if (PairId == Guid.Empty || !Enum.IsDefined(Side) || !Enum.IsDefined(VideoTimeline) ||
            ClockOriginMicros < 0)
        {
            throw new ArgumentException("A pair id, side, timeline and monotonic clock origin are required.");
        }
        // A zero or negative duration fails, while exactly thirty seconds, the default, passes.
        if (Duration <= TimeSpan.Zero || Duration > TimeSpan.FromSeconds(30))
        {
            throw new ArgumentOutOfRangeException(nameof(Duration), "A diagnostic recording lasts at most thirty seconds.");
        }
        // The null test comes first so Count is never read on null. Duplicate ids shrink the
        // distinct count: ids 1, 1, 2 give 2 against a count of 3 and throw. Widths and heights
        // may run from 1 to 16384 inclusive.
        if (Streams is null || Streams.Count is < 1 or > 16 ||
            Streams.Select(s => s.Id).Distinct().Count() != Streams.Count ||
            Streams.Any(s => s.Width is < 1 or > 16384 || s.Height is < 1 or > 16384))
        {
            throw new ArgumentException("One to sixteen distinct streams with bounded dimensions are required.");
        }
        // The accepted ranges are 1 to 4096 items, 4096 bytes to 64 MiB of queue and 4096 bytes to
        // 1 GiB per file. Any one value out of range throws the same exception, which names
        // QueueBytes.
        if (QueueItems is < 1 or > 4096 ||
            QueueBytes is < 4096 or > 64 * 1024 * 1024 ||
            MaximumFileBytes is < 4096 or > 1024 * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(QueueBytes));
        }
        // The provider is checked first because the next test reads its current timestamp.
        ArgumentNullException.ThrowIfNull(TimeProvider);
        // A null start skips this test. A start later than the provider's current reading throws,
        // so the media clock origin cannot lie in the future.
        if (StartTimestamp is { } start && start > TimeProvider.GetTimestamp())
        {
            throw new ArgumentOutOfRangeException(nameof(StartTimestamp));
        }
    }
}
