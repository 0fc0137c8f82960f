/*
 * Carries the defaults from before the installation to the helper and runs the helper's single
 * look. The parent calls Encode to turn AudioDefaults into a base64 JSON argument. The helper's
 * Run decodes that argument, finds the installed cable and settles it, then writes each result
 * line. It maps the outcome to ExitDone, ExitNotThere or ExitFailed, the codes
 * WindowsCableAudio.Settle branches on.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Galnevia.Host.Platform.Audio.Microphone;

namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>
/// What the process of the same executable does when it is started with <see cref="Word"/>, before the
/// tool and the service come up: look at the sound settings.
/// </summary>
/// <remarks>
/// The second argument brings the defaults that were read before the cable's drivers were placed,
/// so that a device that the user had chosen is left where it is. Everything that the look has to
/// say comes back as the exit code and the lines written to the output.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class CableSettleProcess
{
    /// <summary>
    /// The word that the executable is given as its first argument when what is wanted is to look at
    /// the sound settings.
    /// </summary>
    public const string Word = "setup-cable";

    /// <summary>The cable was found and settled.</summary>
    public const int ExitDone = 0;

    /// <summary>The look could not be completed.</summary>
    public const int ExitFailed = 1;

    /// <summary>The cable's endpoints were not found, and a look after a pause may still find them.</summary>
    public const int ExitNotThere = 3;

    /// <summary>What is carried when the defaults are not known.</summary>
    private const string None = "-";

    /// <summary>
    /// Looks at the sound settings and reports what it found, one line at a time.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static int Run(IReadOnlyList<string> args, TextWriter output) => Run(args, output, LookAtThisPc);

    /// <summary>
    /// What it looks with is passed rather than fixed, so that the exit code and the lines written
    /// can be exercised without a device.
    /// </summary>
    internal static int Run(
        IReadOnlyList<string> args,
        TextWriter output,
        Func<AudioDefaults?, (bool Done, IReadOnlyList<string> Lines)> look
    )
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(output);

        try
        {
            // args[0] is the word that selected this mode, so the defaults are the second
            // argument. With fewer arguments, or one that does not decode, the look runs with
            // null.
            var before = args.Count > 1 ? Decode(args[1]) : null;

            var outcome = look(before);

            foreach (var line in outcome.Lines)
            {
                output.WriteLine(line);
            }

            // A look that did not find the cable still writes its reason line before ExitNotThere
            // is returned.
            return outcome.Done ? ExitDone : ExitNotThere;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure becomes one line of the form "TypeName: message" and exit code 1, so the
            // parent has text to put in its report.
            output.WriteLine($"{error.GetType().Name}: {error.Message}");

            return ExitFailed;
        }
    }

    /// <summary>The defaults in the shape that is carried on the command line.</summary>
    public static string Encode(AudioDefaults? defaults) =>
        defaults is null
            ? None
            : Convert.ToBase64String(
                JsonSerializer.SerializeToUtf8Bytes(
                    new Wire(
                        defaults.Recording.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value),
                        defaults.Playback.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value)
                    )
                )
            );

    /// <summary>
    /// The inverse of <see cref="Encode"/>: anything that does not read is taken as the absence of
    /// knowledge.
    /// </summary>
    public static AudioDefaults? Decode(string argument)
    {
        // Both an empty argument and "-" mean unknown defaults, which matches what Encode writes
        // for null.
        if (string.IsNullOrEmpty(argument) || argument == None)
        {
            return null;
        }

        try
        {
            // Malformed base64 raises FormatException and malformed JSON raises JsonException.
            // Both are caught below and read as null, as is JSON whose Recording or Playback is
            // missing.
            var wire = JsonSerializer.Deserialize<Wire>(Convert.FromBase64String(argument));

            return wire?.Recording is not null && wire.Playback is not null
                ? new AudioDefaults(Roles(wire.Recording), Roles(wire.Playback))
                : null;
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads a role-keyed map back into the enum it was written from.</summary>
    private static Dictionary<AudioRole, string?> Roles(Dictionary<string, string?> byName)
    {
        var result = new Dictionary<AudioRole, string?>();

        // Every AudioRole gets an entry, so a role whose name is absent from the map gets a null
        // value, and names that match no role are dropped.
        foreach (var role in Enum.GetValues<AudioRole>())
        {
            result[role] = byName.GetValueOrDefault(role.ToString());
        }

        return result;
    }

    /// <summary>
    /// Finds the installed cable on this machine and settles it against the defaults from before
    /// the installation.
    /// </summary>
    private static (bool Done, IReadOnlyList<string> Lines) LookAtThisPc(AudioDefaults? before)
    {
        using var audio = new WasapiMicrophoneSystem();

        // The status collected from WASAPI and the Plug and Play devices is searched with
        // MicrophoneCablePreference.VbCable, the cable the setup installs. The result carries either the cable or a reason.
        var cable = MicrophoneDriverStatus.Collect(audio, new PnpDriverDeviceReader()).FindCable(
            MicrophoneCablePreference.VbCable
        );

        // A found cable yields Done with the lines Settle returns. Otherwise the single reason
        // line becomes the not-there outcome.
        return cable.Cable is { } found
            ? (true, MicrophoneCableInstallation.Settle(audio, found, before))
            : (false, new[] { cable.Reason });
    }

    /// <summary>The shape the defaults are carried in, keyed by name so that an argument written by a
    /// different <see cref="AudioRole"/> arrangement cannot be misread as a different one.</summary>
    private sealed record Wire(Dictionary<string, string?> Recording, Dictionary<string, string?> Playback);
}
