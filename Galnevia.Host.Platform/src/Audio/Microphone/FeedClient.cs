/*
 * Describes the virtual microphone cable kinds: their display names, whether a kind hands samples
 * over, and the hardware ids each is found by, with foreign kinds taken from one table.
 */
using System.Collections.Generic;
using System.Linq;
using Galnevia.Audio;

namespace Galnevia.Host.Platform.Audio.Microphone;

public readonly record struct FeedClientOptions(int BufferMilliseconds);

/// <summary>The kinds of virtual microphone cable and the hardware ids they are found by.</summary>
public static class MicrophoneCableKinds
{
    /// <summary>
    /// A kind may appear on several rows; Foreign keeps each kind once, and HardwareIds returns
    /// every id listed for a kind.
    /// </summary>
    private static readonly (MicrophoneCableKind Kind, string HardwareId)[] ForeignHardwareIds =
    [
        (MicrophoneCableKind.VbCable, @"VBAudioVACWDM"),
        (MicrophoneCableKind.SteamStreamingMicrophone, @"ROOT\SteamStreamingMicrophone"),
    ];

    public static IReadOnlyList<MicrophoneCableKind> Foreign { get; } =
        ForeignHardwareIds.Select(row => row.Kind).Distinct().ToList();

    /// <summary>
    /// Any kind without its own case, GalneviaDriver included, gets the default name.
    /// </summary>
    public static string ProductName(MicrophoneCableKind kind) => kind switch
    {
        MicrophoneCableKind.VbCable => "VB-CABLE",
        MicrophoneCableKind.SteamStreamingMicrophone => "Steam Streaming Microphone",
        _ => "Galnevia Audio",
    };

    /// <summary>True only for the Steam Streaming Microphone.</summary>
    public static bool HandsSamplesOver(MicrophoneCableKind kind) =>
        kind == MicrophoneCableKind.SteamStreamingMicrophone;

    /// <summary>
    /// The own kind has a fixed id; any other kind is looked up in the table, and a kind with no
    /// rows gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> HardwareIds(MicrophoneCableKind kind) =>
        kind == MicrophoneCableKind.GalneviaDriver
            ? [@"ROOT\GalneviaAudio"]
            : [.. ForeignHardwareIds.Where(row => row.Kind == kind).Select(row => row.HardwareId)];
}
