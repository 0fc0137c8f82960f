/*
 * Decides whether the playback side of the cable may be treated as free. Check measures the
 * sessions of each playback endpoint and the default playback device of every role, keeps the
 * first exception it meets, and hands the raw measurements to Judge. Judge gathers the sessions
 * and looks for active ones of other processes or of the system sounds, for cable endpoints held
 * as defaults, and for exclusive use; any of these gives Occupied with a reason. Only when none
 * applies does a missing measurement give Unknown, so Free needs every measurement present. Check
 * then attaches its first failure to an Unknown result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// The occupancy verdict for the cable, over every playback endpoint. Free only when the Windows
/// default playback devices could be read and none is a device of the cable, the sessions of every
/// endpoint could be read, and no session of those endpoints plays a sound.
/// </summary>
public sealed record CableOccupancy(
    CableOccupancyVerdict Verdict,
    IReadOnlyList<int> ProcessIds,
    bool SystemSounds,
    bool DefaultPlayback,
    bool ExclusiveUse,
    string Reason)
{
    /// <summary>True when nothing plays into the endpoints of the cable right now.</summary>
    public bool IsFree => Verdict == CableOccupancyVerdict.Free;

    /// <summary>Why occupancy became unknown, for a diagnostic: carried by the <see cref="CableOccupancyVerdict.Unknown"/> result only.</summary>
    public Exception? Error { get; init; }
}

/// <summary>
/// The occupancy verdict for the cable, judged from the sessions enumerated on every playback
/// endpoint of the cable, the Windows default playback devices and the own process id. The
/// microphone must not transmit what a program on the PC plays. Free is affirmatively measured:
/// the Windows default playback devices could be read, none is a device of the cable, the sessions
/// of every endpoint could be read and no session of those endpoints plays a sound; a failed
/// measurement stays Unknown rather than free.
/// </summary>
public static class MicrophoneCableOccupancy
{
    /// <summary>
    /// Judges the occupancy of the cable from measurements already taken. Occupied when a session
    /// of another process or of the system sounds is active on an endpoint of the cable, when a
    /// device of the cable is a default playback device, or when another program has taken
    /// exclusive use of an endpoint. Otherwise Unknown when the sessions of an endpoint or the
    /// Windows default playback devices were not measured, and Free when they were.
    /// </summary>
    /// <param name="cable">The cable with its playback endpoints (<see cref="MicrophoneCable.Feeds"/>).</param>
    /// <param name="sessions">The sessions enumerated on the first playback endpoint of the cable
    /// (<see cref="IMicrophoneAudioSystem.GetSessions"/>): null when enumeration failed.</param>
    /// <param name="defaultPlayback">The Windows default playback device of each role (see
    /// <see cref="IMicrophoneAudioSystem.GetDefaultPlaybackDevice"/>): null when the default playback
    /// devices could not be read. Yields Occupied while a device of the cable is the default of a role.</param>
    /// <param name="currentProcessId">The process id of this process, so that its own sessions do not count.</param>
    /// <param name="exclusiveUse">Another program having taken exclusive use of one of the endpoints.</param>
    /// <param name="sessionsOfOtherFeeds">The sessions of the other playback endpoints of the cable, by
    /// endpoint id. An endpoint without its entry counts as an enumeration that failed. Null for
    /// callers which observe one endpoint only.</param>
    public static CableOccupancy Judge(
        MicrophoneCable cable,
        IReadOnlyList<EndpointSession>? sessions,
        IReadOnlyDictionary<AudioRole, string>? defaultPlayback,
        int currentProcessId,
        bool exclusiveUse = false,
        IReadOnlyDictionary<string, IReadOnlyList<EndpointSession>>? sessionsOfOtherFeeds = null)
    {
        ArgumentNullException.ThrowIfNull(cable);

        // True when the cable has more than one playback endpoint; it only chooses between
        // singular and plural wording in the reasons, for example "one of its playback endpoints"
        // instead of "its playback endpoint".
        var occupied = cable.Feeds.Count > 1;
        // Counts endpoints whose sessions were not measured, starting with the first endpoint when
        // sessions is null.
        var enumerationMissing = sessions is null ? 1 : 0;
        var measured = new List<EndpointSession>(sessions ?? []);

        // Endpoints after the first are looked up by id, and a missing dictionary, a missing entry
        // or a null entry all count as missing; for example, three feeds with sessions present and
        // only one of the two entries found leave the count at 1.
        foreach (var feed in cable.Feeds.Skip(1))
        {
            if (sessionsOfOtherFeeds is not null
                && sessionsOfOtherFeeds.TryGetValue(feed.Id, out var observed)
                && observed is not null)
            {
                measured.AddRange(observed);
            }
            else
            {
                enumerationMissing++;
            }
        }

        // Only active sessions can occupy the cable; sessions in any other state are measured but
        // ignored.
        var active = measured.Where(session => session.State == EndpointSessionState.Active).ToArray();

        // A session of the system sounds of Windows, or one whose process is not known, counts as
        // occupying the cable.
        var systemSounds = active.Any(session => session.IsSystemSounds || session.ProcessId <= 0);
        // Lists each other program once, in ascending order, and drops this process's own
        // sessions; for example, with currentProcessId 42, active sessions of processes 5678, 42,
        // 5678 and 0 give processes [5678] and systemSounds true.
        var processes = active
            .Where(session => !session.IsSystemSounds
                && session.ProcessId > 0
                && session.ProcessId != currentProcessId)
            .Select(session => session.ProcessId)
            .Distinct()
            .Order()
            .ToArray();
        // For each feed, collects the roles whose default playback id equals the feed id (ordinal
        // comparison), and keeps only feeds that hold at least one role; unread defaults give
        // nothing here and are handled as Unknown below.
        var defaults = defaultPlayback is null
            ? []
            : cable.Feeds.Select(feed => (Feed: feed, Roles: defaultPlayback
                .Where(pair => string.Equals(pair.Value, feed.Id, StringComparison.Ordinal))
                .Select(pair => pair.Key)
                .Order()
                .ToArray()))
                .Where(entry => entry.Roles.Length > 0)
                .ToArray();
        var name = cable.ProductName;

        // Any positive finding wins over missing measurements, so the verdict is Occupied even
        // when some endpoints or the defaults could not be read.
        if (processes.Length > 0 || systemSounds || defaults.Length > 0 || exclusiveUse)
        {
            var causes = new List<string>();

            if (processes.Length > 0)
            {
                causes.Add(processes.Length == 1
                    ? $"a program plays into {(occupied ? "one of its playback endpoints" : "its playback endpoint")} (process {processes[0]})"
                    : $"{processes.Length} programs play into its playback endpoint{(occupied ? "s" : string.Empty)} (processes {string.Join(", ", processes)})");
            }

            if (systemSounds)
            {
                causes.Add($"the system sounds of Windows play into {(occupied ? "one of its playback endpoints" : "its playback endpoint")}");
            }

            foreach (var entry in defaults)
            {
                // Each feed that holds a default gives its own cause, which names the feed only
                // when there are several feeds and lists role names in lower case.
                causes.Add($"its playback endpoint{(occupied ? " '" + entry.Feed.Name + "'" : string.Empty)} is a default playback device of this PC ({string.Join(", ", entry.Roles.Select(role => role.ToString().ToLowerInvariant()))}), so that everything the PC plays would go into the microphone");
            }

            if (exclusiveUse)
            {
                causes.Add($"another program uses {(occupied ? "one of its playback endpoints" : "its playback endpoint")} for itself");
            }

            // The causes are joined with "; " after the product name; ProcessIds is the sorted,
            // distinct list built above.
            return new CableOccupancy(
                CableOccupancyVerdict.Occupied,
                processes,
                systemSounds,
                defaults.Length > 0,
                exclusiveUse,
                $"{name} is occupied: {string.Join("; ", causes)}");
        }

        // Every endpoint must have been measured and the default playback devices must have been
        // read, or staying free cannot be verified.
        if (enumerationMissing > 0 || defaultPlayback is null)
        {
            // For example, with 3 feeds and 2 missing the text is "the sessions of 2 of its 3
            // playback endpoints"; with a single feed the singular form is used.
            var which = !occupied
                ? "the sessions of its playback endpoint"
                : enumerationMissing == cable.Feeds.Count
                    ? "the sessions of its playback endpoints"
                    : $"the sessions of {enumerationMissing} of its {cable.Feeds.Count} playback endpoints";
            // Names whichever of the two measurements is missing, or both.
            var not = enumerationMissing > 0 && defaultPlayback is null
                ? which + " and the default playback devices cannot be read"
                : enumerationMissing > 0
                    ? which + " cannot be read"
                    : "the default playback devices cannot be read";

            // All flags are false here, because any positive finding has already returned
            // Occupied.
            return new CableOccupancy(
                CableOccupancyVerdict.Unknown,
                [],
                false,
                false,
                false,
                $"it cannot be told whether {name} is occupied: {not}");
        }

        // Free carries an empty reason.
        return new CableOccupancy(CableOccupancyVerdict.Free, [], false, false, false, string.Empty);
    }

    /// <summary>
    /// Measures the occupancy of a cable over the boundary of the sound engine: the sessions of
    /// each playback endpoint of the cable and the Windows default playback devices. A measurement
    /// that fails leaves the verdict Unknown; the first failure is then carried by the result.
    /// </summary>
    public static CableOccupancy Check(
        IMicrophoneAudioSystem system,
        MicrophoneCable cable,
        int currentProcessId,
        bool exclusiveUse = false)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(cable);

        // Holds the earliest failure of the whole measurement, in the order cable.Feed, the other
        // feeds, then the roles.
        Exception? first = null;
        // The sessions of cable.Feed become Judge's sessions argument, while each entry of Feeds
        // after the first goes into others by id.
        var sessions = SessionsOf(system, cable.Feed, ref first);
        var others = new Dictionary<string, IReadOnlyList<EndpointSession>>();

        foreach (var feed in cable.Feeds.Skip(1))
        {
            // A failed enumeration is stored as a null entry, which Judge counts as missing.
            others[feed.Id] = SessionsOf(system, feed, ref first);
        }

        // Partial defaults are never passed on: one role that cannot be read sets complete to
        // false, and Judge then gets null, which leads to Unknown unless something already proves
        // occupancy.
        Dictionary<AudioRole, string>? defaultPlayback = new();
        var complete = true;

        foreach (var role in Enum.GetValues<AudioRole>())
        {
            try
            {
                defaultPlayback[role] = system.GetDefaultPlaybackDevice(role);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                complete = false;
                first ??= error;
            }
        }

        // Only an Unknown verdict gets the failure, with the exception's type name and message
        // added to the reason in parentheses; an Occupied verdict reached despite failures is
        // returned unchanged.
        var occupancy = Judge(cable, sessions, complete ? defaultPlayback : null, currentProcessId, exclusiveUse, others);

        // For a diagnostic, an unknown verdict carries the first failure of the measurement.
        return occupancy.Verdict == CableOccupancyVerdict.Unknown && first is not null
            ? occupancy with { Error = first, Reason = $"{occupancy.Reason} ({first.GetType().Name}: {first.Message})" }
            : occupancy;
    }

    /// <summary>
    /// Returns null on failure so that Judge sees a missing measurement, and records the failure
    /// only when none was recorded before.
    /// </summary>
    private static IReadOnlyList<EndpointSession>? SessionsOf(
        IMicrophoneAudioSystem system,
        AudioEndpointInfo feed,
        ref Exception? error)
    {
        try
        {
            return system.GetSessions(feed.Id);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            error ??= failure;
            return null;
        }
    }
}
