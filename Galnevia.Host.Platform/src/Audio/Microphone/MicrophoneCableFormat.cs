/*
 * Makes both endpoints of a cable that hands samples over unchanged work in one format. It reads
 * each endpoint's format and, on a mismatch, copies one format onto the other and reads it back.
 * Agree calls Read and Copy in a fixed order: first the feed's format onto the microphone, then
 * the microphone's format onto the feed. Because Copy swallows failures, only the formats read
 * back decide the outcome. A format that cannot be read, or is null, becomes a
 * MicrophoneOpenException, so Agree returns null, returns a message describing the change, or
 * throws.
 */
namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// The format two endpoints of a cable work in.
///
/// A cable that hands the samples over as they are needs its playback device and its recording device to
/// work in the same format: otherwise what is played into the one comes out of the other at the wrong
/// pitch. When they differ, the format of one endpoint is copied onto the other.
/// </summary>
public static class MicrophoneCableFormat
{
    /// <summary>
    /// Makes the playback device and the recording device of a cable work in one format.
    /// </summary>
    /// <param name="system">The audio system of this PC.</param>
    /// <param name="cable">The endpoints the cable was found as.</param>
    /// <returns>
    /// What was done about a format that differed — <see langword="null"/> when the cable does not hand the
    /// samples over as they are, or when the two endpoints already work in the same format.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="system"/> or <paramref name="cable"/> is <see langword="null"/>.</exception>
    /// <exception cref="MicrophoneOpenException">
    /// <para>
    /// The format of an endpoint cannot be read, so it cannot be seen whether the two of them work in one
    /// format at all.
    /// </para>
    /// <para>
    /// -or-
    /// </para>
    /// <para>
    /// The playback device and the recording device of the cable work in different formats, and neither
    /// could be given the format of the other.
    /// </para>
    /// </exception>
    public static string? Agree(IMicrophoneAudioSystem system, MicrophoneCable cable)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(cable);

        // A cable whose kind does not hand samples over unchanged is left alone, and no format is
        // read.
        if (!MicrophoneCableKinds.HandsSamplesOver(cable.Kind))
        {
            return null;
        }

        var played = Read(system, cable, cable.Feed);
        var recorded = Read(system, cable, cable.Microphone);

        // Formats are compared with ==, so a match by AudioEndpointFormat's own equality writes
        // nothing.
        if (played == recorded)
        {
            return null;
        }

        // The playback format is tried on the recording device first.
        Copy(system, cable.Feed, cable.Microphone);
        // The recording device is read again instead of trusting Copy, because a refused copy
        // leaves its format as it was.
        var recordedAfter = Read(system, cable, cable.Microphone);

        if (played == recordedAfter)
        {
            return $"{cable.ProductName} hands the samples over as they are, and its recording device '{cable.Microphone.Name}' worked in another format "
                + $"than its playback device: it now works in {played} as well (it was {recorded})";
        }

        // Then the recording format is tried on the playback device.
        Copy(system, cable.Microphone, cable.Feed);
        // The feed is reread after the second copy. It is compared against the recording format as
        // last read, not against the original one.
        var playedAfter = Read(system, cable, cable.Feed);

        if (playedAfter == recordedAfter)
        {
            // The old format named here is the feed's format before the second copy.
            return $"{cable.ProductName} hands the samples over as they are, and its playback device '{cable.Feed.Name}' worked in another format "
                + $"than its recording device: it now works in {recordedAfter} as well (it was {played})";
        }

        // This is reached only when both copies left the formats apart. The message gives the
        // formats as they were last read.
        throw new MicrophoneOpenException(
            MicrophoneFailureKind.Other,
            $"the playback device and the recording device of {cable.ProductName} work in different formats ({playedAfter} and {recordedAfter}), and Windows "
                + "gave neither the format of the other: what is played into the one would come out of the other at another pitch. Give both the same default format in the sound settings of Windows",
            cableKind: cable.Kind);
    }

    private static AudioEndpointFormat Read(IMicrophoneAudioSystem system, MicrophoneCable cable, AudioEndpointInfo endpoint)
    {
        AudioEndpointFormat? format;

        // Cancellation and out-of-memory pass through unchanged. Any other failure is classified
        // by MicrophoneErrors.Classify and wrapped, with the original kept as the inner exception.
        try
        {
            format = system.GetFormat(endpoint.Id);
        }
        catch (Exception problem) when (problem is not OperationCanceledException and not OutOfMemoryException)
        {
            throw new MicrophoneOpenException(
                MicrophoneErrors.Classify(problem),
                $"the format that '{endpoint.Name}' of {cable.ProductName} works in could not be read ({problem.Message}), so it is not known whether the two ends of the cable work in one format",
                problem,
                cableKind: cable.Kind);
        }

        // A null format is also a failure, because without it the two ends cannot be compared.
        return format
            ?? throw new MicrophoneOpenException(
                MicrophoneFailureKind.Other,
                $"Windows keeps no format for '{endpoint.Name}' of {cable.ProductName}, so it is not known whether the two ends of the cable work in one format",
                cableKind: cable.Kind);
    }

    private static void Copy(IMicrophoneAudioSystem system, AudioEndpointInfo from, AudioEndpointInfo to)
    {
        // Every failure except cancellation and out-of-memory is swallowed, and Agree learns the
        // outcome only by reading the format back.
        try
        {
            system.CopyFormat(from.Id, to.Id);
        }
        catch (Exception problem) when (problem is not OperationCanceledException and not OutOfMemoryException)
        {
            // Whether a driver accepts it is not known until it is asked.
        }
    }
}
