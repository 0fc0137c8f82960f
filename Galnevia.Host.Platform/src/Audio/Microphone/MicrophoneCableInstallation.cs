/*
 * Records the Windows default recording and playback device of every role, and later, in Settle,
 * gives back each role whose default has become a device of the cable to the device recorded
 * before, if that device is still active. ReadDefaults is meant to run before the cable can take a
 * default, and its result is Settle's before argument. Settle turns most failures and outcomes
 * into lines of text instead of throwing. It lists the endpoints once and shares that list and the
 * lines with both GiveBack calls and with Attempt, then adds the outcome of the format agreement.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// The <b>default endpoints</b> of the sound engine of Windows, for every role: what the user has
/// had until now. Every device of the cable that Windows has made a default is given back to the
/// one that was there before.
/// </summary>
public sealed record AudioDefaults(
    IReadOnlyDictionary<AudioRole, string> Recording,
    IReadOnlyDictionary<AudioRole, string> Playback);

/// <summary>
/// Keeps the sound system of the PC apart from the cable: Windows must not keep a device of the
/// cable as its default device for recording or for playback. Whoever is sitting at the PC keeps
/// the default devices they had; they are given back by <see cref="Settle"/>.
/// </summary>
public static class MicrophoneCableInstallation
{
    /// <summary>
    /// Every value of AudioRole, sorted by value; ReadDefaults measures each of them and GiveBack
    /// checks each of them.
    /// </summary>
    private static readonly AudioRole[] Roles = Enum.GetValues<AudioRole>();

    /// <summary>The default endpoints of the sound engine, measured before the PC stands against the cable.</summary>
    public static AudioDefaults ReadDefaults(IMicrophoneAudioSystem system)
    {
        ArgumentNullException.ThrowIfNull(system);

        // A failing read is not caught here: one role that cannot be read makes the whole call
        // throw, so no partial defaults are returned.
        return new AudioDefaults(
            Roles.ToDictionary(role => role, system.GetDefaultRecordingDevice),
            Roles.ToDictionary(role => role, system.GetDefaultPlaybackDevice));
    }

    /// <summary>
    /// Gives the PC back its default devices and agrees the format of the cable. For every role,
    /// every device of the cable that Windows holds as the default device is given back to the one
    /// that was there before, if that is still an active device; if it is no longer, or was not
    /// measured, the device of the cable remains the default device of the PC, and the result says so.
    /// </summary>
    /// <param name="system">The boundary of the sound engine.</param>
    /// <param name="cable">The cable.</param>
    /// <param name="before">The default endpoints as they were before; null when they were not measured.</param>
    /// <returns>What the PC wants the user to know; empty if nothing was left over.</returns>
    public static IReadOnlyList<string> Settle(
        IMicrophoneAudioSystem system,
        MicrophoneCable cable,
        AudioDefaults? before)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(cable);

        var lines = new List<string>();

        // When listing fails the list is empty, so no earlier device can be found active and every
        // role held by the cable is kept, with the listing failure already among the lines.
        var endpoints = Attempt(() => system.GetEndpoints(), lines, "the sound devices could not be listed")
            ?? [];

        // A device of the cable left as the default device is given back to what was there before.
        // With no other device there, a line says so, so that the user knows why they hear nothing.
        GiveBack(
            "recording",
            [cable.Microphone],
            before?.Recording,
            system.GetDefaultRecordingDevice,
            system.SetDefaultRecordingDevice,
            endpoints,
            lines);
        // Only the playback direction carries the extra line on costs, and it is added only when
        // some playback role stays on the cable.
        GiveBack(
            "playback",
            cable.Feeds,
            before?.Playback,
            system.GetDefaultPlaybackDevice,
            system.SetDefaultPlaybackDevice,
            endpoints,
            lines,
            keptCosts: "for as long as the cable is a default playback device, what the PC plays "
                + "goes into it, and the host does not use it for the microphone of a client: the "
                + "PC needs a playback device of its own (speakers, headphones, a monitor with sound)");

        // The format agreement runs after the defaults are handled; only a MicrophoneOpenException
        // becomes a line, and any other exception leaves Settle.
        try
        {
            var agreement = MicrophoneCableFormat.Agree(system, cable);

            if (agreement is not null)
            {
                lines.Add(agreement);
            }
        }
        catch (MicrophoneOpenException format)
        {
            lines.Add(format.Message);
        }

        return lines;
    }

    /// <summary>
    /// For each role whose current default is a device in ofTheCable, sets back the earlier device
    /// through set, then writes one line per restored device and one line covering all kept roles.
    /// </summary>
    private static void GiveBack(
        string direction,
        IReadOnlyList<AudioEndpointInfo> ofTheCable,
        IReadOnlyDictionary<AudioRole, string>? before,
        Func<AudioRole, string> read,
        Action<string, AudioRole> set,
        IReadOnlyList<AudioEndpointInfo> endpoints,
        List<string> lines,
        string? keptCosts = null)
    {
        var restored = new List<(AudioRole Role, string Name)>();
        var kept = new List<AudioRole>();

        foreach (var role in Roles)
        {
            var now = Attempt(() => read(role), lines, $"the default {direction} device ({role}) could not be read");

            // A role whose default could not be read, or is not a device of the cable, is left
            // alone; Attempt has already recorded any read failure.
            if (now is null || !ofTheCable.Any(endpoint => endpoint.Id == now))
            {
                continue;
            }

            // The earlier device counts only when it was measured, is not null and differs from
            // the current default; if the cable device was already the default before, there is
            // nothing to go back to and the role is kept.
            var was = before is not null && before.TryGetValue(role, out var name) && name is not null && name != now
                ? name
                : null;
            // The earlier id must also be among the listed endpoints in the Active state; a device
            // that is no longer active leaves the role on the cable.
            var endpoint = was is null
                ? null
                : endpoints.FirstOrDefault(endpoint => endpoint.Id == was && endpoint.State == AudioEndpointState.Active);

            if (endpoint is null)
            {
                kept.Add(role);
                continue;
            }

            // A failing set gets its own line, and the role counts as neither restored nor kept.
            try
            {
                set(endpoint.Id, role);
                restored.Add((role, endpoint.Name));
            }
            catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
            {
                // The device of the cable remains the default device of the PC.
                lines.Add($"the default {direction} device ({role}) could not be given back to '{endpoint.Name}': {error.Message}");
            }
        }

        // Roles given back to the same device share one line; for example, two roles restored to
        // 'Speakers' give one line that lists both roles.
        foreach (var device in restored.GroupBy(entry => entry.Name))
        {
            lines.Add($"Windows had made a device of the cable the default {direction} device; "
                + $"'{device.Key}' is the default again ({string.Join(", ", device.Select(entry => entry.Role))})");
        }

        if (kept.Count > 0)
        {
            // The wording depends on why the roles were kept: with no earlier measurement the user
            // is told to choose a device by hand; otherwise no active earlier device was found.
            lines.Add(before is null
                ? $"a device of the cable is the default {direction} device now "
                    + $"({string.Join(", ", kept)}), and what it was before could not be read: "
                    + "choose another in the sound settings of Windows if that is not wanted"
                : $"a device of the cable is the default {direction} device now "
                    + $"({string.Join(", ", kept)}): the PC has no other to give the default back to");

            if (keptCosts is not null)
            {
                lines.Add(keptCosts);
            }
        }
    }

    /// <summary>
    /// Runs one read and turns any failure except cancellation or out-of-memory into the line
    /// "what: message" and a null result; a read that itself returns null also gives null, and
    /// callers treat both alike.
    /// </summary>
    private static T? Attempt<T>(Func<T> read, List<string> lines, string what)
        where T : class
    {
        try
        {
            return read();
        }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
        {
            lines.Add(what + ": " + error.Message);
            return null;
        }
    }
}
