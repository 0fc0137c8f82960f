namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// A point-in-time snapshot of the device redirector's counters.
/// </summary>
/// <param name="Offers">Client device declarations.</param>
/// <param name="Microphone">The client microphone capture.</param>
/// <param name="Speaker">The client speaker playback.</param>
/// <param name="Camera">Client camera delivery.</param>
/// <param name="Printers">Client printer jobs.</param>
public sealed record DeviceRedirectorStatistics(
    OfferStatistics Offers,
    MicrophoneStatistics Microphone,
    SpeakerStatistics Speaker,
    CameraStatistics Camera,
    PrinterStatistics Printers);

/// <summary>
/// Client device declarations: received, pending, ready, unsupported, failed, the two spam
/// counters, plus the upkeep counters.
/// </summary>
public readonly record struct OfferStatistics(
    long Received,
    long Pending,
    long Ready,
    long Unsupported,
    long Failed,
    long RateLimited,
    long Malformed,
    long Unarmed,
    long Created,
    long CreationsFailed,
    long Removed,
    long Broken,
    long ClosedByClient,
    long Replaced,
    long PendingRemovals);
