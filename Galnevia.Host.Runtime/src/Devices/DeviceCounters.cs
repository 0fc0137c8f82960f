/*
 * Holds one client's device counters as plain public long fields that code elsewhere passes by
 * reference to the static Add and Raise helpers, so every update is an interlocked operation on
 * the field itself. Snapshot reads every field atomically into the per-area statistics records and
 * bundles them into one DeviceRedirectorStatistics. The microphone's playout buffer is held by
 * reference and supplies its own statistics object, or null when none is set.
 */
using System.Threading;

using Galnevia.Audio.Playout;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// The counters for one device client: the offer side, and each device's own.
/// </summary>
internal sealed class DeviceCounters
{
    /// <summary>
    /// These are fields rather than properties because Add, Raise and Snapshot take them by ref,
    /// and Interlocked needs the storage location itself.
    /// </summary>
    public long OffersReceived;
    public long OffersPending;
    public long OffersReady;
    public long OffersUnsupported;
    public long OffersFailed;
    public long OffersRateLimited;
    public long OffersMalformed;
    public long OffersUnarmed;
    public long DevicesCreated;
    public long CreationsFailed;
    public long DevicesRemoved;
    public long DevicesBroken;
    public long DevicesClosedByClient;
    public long DevicesReplaced;
    public long PendingRemovals;

    // Microphone.
    public long MicPacketsQueued;
    public long MicDroppedPaused;
    public long MicDroppedUnknown;
    public long MicDroppedOverflow;
    public long MicMalformed;
    public long MicPacketsPushed;
    public long MicDroppedRate;

    /// <summary>Kept apart from the counters above because <c>AudioJitterBuffer</c> does its own accounting.</summary>
    public AudioJitterBuffer? MicPlayout;

    // Speaker.
    public long SpeakerFramesEncoded;
    public long SpeakerPacketsSent;
    public long SpeakerDiscontinuities;
    public long SpeakerFramesDroppedPaused;
    public long SpeakerSamplesDroppedPaused;
    public long SpeakerPacketsNotSent;
    public long SpeakerEncodeFailures;

    // Camera.
    public long CamChunksQueued;
    public long CamChunksDroppedPaused;
    public long CamChunksDroppedUnknown;
    public long CamChunksDroppedOverflow;
    public long CamChunksMalformed;
    public long CamChunksRefused;
    public long CamFramesAssembled;
    public long CamFramesSkipped;
    public long CamFramesDecoded;
    public long CamFramesPresented;
    public long CamFramesDroppedPaused;
    public long CamDecodeFailures;
    public long CamPicturesRefused;
    public long CamKeyframeRequests;
    public long CamPausedCards;
    public long CamFramesRateLimited;
    public long CamStreamsRefused;
    public long CamUsesBegun;
    public long CamUsesEnded;
    public long CamChunksDroppedUnused;

    // Printer.
    public long JobsSpooled;
    public long JobsSent;
    public long JobsPrinted;
    public long JobsFailed;
    public long JobsCancelled;
    public long JobsAborted;
    public long JobsReleased;
    public long ResultsUnknown;
    public long ResultTimeouts;
    public long PrintChunksSent;
    public long PrintBytesSent;
    public long DeliveryReports;
    public long MaxOutstanding;
    public long WatchdogTrips;
    public long WatchdogEnds;

    /// <summary>
    /// Counts one event atomically, so increments made at the same time on several threads are not
    /// lost.
    /// </summary>
    public static void Add(ref long counter)
    {
        Interlocked.Increment(ref counter);
    }

    /// <summary>
    /// Adds a whole amount, such as a byte count, atomically; a negative amount subtracts.
    /// </summary>
    public static void Add(ref long counter, long amount)
    {
        Interlocked.Add(ref counter, amount);
    }

    /// <summary>
    /// Keeps the counter at the highest value ever offered and never lowers it, which suits a
    /// high-water mark. With the counter at 5 and value 8, the loop stores 8. If another thread
    /// stores 9 first, the compare-exchange fails and the re-read sees 9, which is not below 8, so
    /// the loop ends without writing.
    /// </summary>
    public static void Raise(ref long counter, long value)
    {
        long seen;
        while ((seen = Interlocked.Read(in counter)) < value)
        {
            // Writes only if the counter still holds the value just read; otherwise another thread
            // changed it, and the loop compares again with the new value.
            if (Interlocked.CompareExchange(ref counter, value, seen) == seen)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Each field is read atomically on its own, but not all at one instant, so counters that
    /// change during the call can reflect slightly different moments.
    /// </summary>
    public DeviceRedirectorStatistics Snapshot()
    {
        var offers = new OfferStatistics(
            Read(ref OffersReceived), Read(ref OffersPending), Read(ref OffersReady),
            Read(ref OffersUnsupported), Read(ref OffersFailed), Read(ref OffersRateLimited),
            Read(ref OffersMalformed), Read(ref OffersUnarmed),
            Read(ref DevicesCreated), Read(ref CreationsFailed), Read(ref DevicesRemoved),
            Read(ref DevicesBroken), Read(ref DevicesClosedByClient), Read(ref DevicesReplaced),
            Read(ref PendingRemovals));

        // Volatile.Read takes the current playout buffer reference once; when none is set, the
        // microphone record gets null in place of playout statistics.
        var microphone = new MicrophoneStatistics(
            Read(ref MicPacketsQueued), Read(ref MicDroppedPaused), Read(ref MicDroppedUnknown),
            Read(ref MicDroppedOverflow), Read(ref MicMalformed), Read(ref MicPacketsPushed),
            Read(ref MicDroppedRate),
            Volatile.Read(in MicPlayout)?.Statistics);

        var speaker = new SpeakerStatistics(
            Read(ref SpeakerFramesEncoded), Read(ref SpeakerPacketsSent), Read(ref SpeakerDiscontinuities),
            Read(ref SpeakerFramesDroppedPaused), Read(ref SpeakerSamplesDroppedPaused),
            Read(ref SpeakerPacketsNotSent), Read(ref SpeakerEncodeFailures));

        var camera = new CameraStatistics(
            Read(ref CamChunksQueued), Read(ref CamChunksDroppedPaused), Read(ref CamChunksDroppedUnknown),
            Read(ref CamChunksDroppedOverflow), Read(ref CamChunksMalformed), Read(ref CamChunksRefused),
            Read(ref CamFramesAssembled), Read(ref CamFramesSkipped), Read(ref CamFramesDecoded),
            Read(ref CamFramesPresented), Read(ref CamFramesDroppedPaused), Read(ref CamDecodeFailures),
            Read(ref CamPicturesRefused), Read(ref CamKeyframeRequests), Read(ref CamPausedCards),
            Read(ref CamFramesRateLimited), Read(ref CamStreamsRefused),
            Read(ref CamUsesBegun), Read(ref CamUsesEnded), Read(ref CamChunksDroppedUnused));

        // The arguments go by position and are all longs, so their order must follow
        // PrinterStatistics' parameters exactly, because a swap would still compile.
        // PrintChunksSent and PrintBytesSent fill ChunksSent and BytesSent.
        var printer = new PrinterStatistics(
            Read(ref JobsSpooled), Read(ref JobsSent), Read(ref JobsPrinted),
            Read(ref JobsFailed), Read(ref JobsCancelled), Read(ref JobsAborted),
            Read(ref JobsReleased),
            Read(ref ResultsUnknown), Read(ref ResultTimeouts),
            Read(ref PrintChunksSent), Read(ref PrintBytesSent), Read(ref DeliveryReports),
            Read(ref MaxOutstanding), Read(ref WatchdogTrips), Read(ref WatchdogEnds));

        return new DeviceRedirectorStatistics(offers, microphone, speaker, camera, printer);
    }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even in a 32-bit process.
    /// </summary>
    private static long Read(ref long counter)
    {
        return Interlocked.Read(in counter);
    }
}
