/*
 * Turns a gathered driver status into a yes or no for the microphone verb, plus text for the user.
 * Judge asks the status for the cable under the chosen preference. A found cable is available with
 * its warnings. A cable missing only because opening the endpoint list was denied, while a driver
 * device runs, counts as available through ParkedCheck. Every other problem is unavailable, with
 * the finding's reason and, for two problems, a hint appended after a semicolon. HintFor gives a
 * hint for any problem on its own.
 */
using Galnevia.Host.Platform.Audio.Microphone;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Whether the host can run the microphone verb, judged from the audio driver's state and its
/// virtual cable, with the reason when it cannot and the warnings that do not stop it.
/// </summary>
/// <param name="IsAvailable">Whether the verb can succeed on this host right now.</param>
/// <param name="Reason">
/// Why, when it cannot (<see cref="MicrophoneCableFinding.Reason"/>'s line, with what to do
/// about it appended); otherwise empty.
/// </param>
/// <param name="Warnings">
/// The anomalies worth a look that do not stop the verb.
/// </param>
internal sealed record MicrophoneAvailability(
    bool IsAvailable,
    string Reason,
    IReadOnlyList<string> Warnings)
{
    /// <summary>What to do when the virtual device itself is not installed.</summary>
    internal const string InstallHint = "install the Galnevia audio driver (native/galnevia-audio, lab\\install.ps1) on a PC that is in test-signing mode";

    /// <summary>What to do when the speaker/microphone cable is absent.</summary>
    internal const string CableHint =
        "prepare this PC again with a build of Galnevia that carries VB-CABLE ('Galnevia setup' installs it then), " +
        "or install VB-CABLE yourself (www.vb-cable.com), or " + InstallHint;

    /// <summary>What to do when the cable is installed but switched off.</summary>
    internal const string SwitchOnHint = "switch the cable on in the sound settings of Windows (the Sound control panel), where its playback and recording devices are listed";

    /// <summary>The hint for <paramref name="problem"/>.</summary>
    internal static string HintFor(MicrophoneDriverProblem problem)
    {
        // Only a disabled cable gets the switch-on hint; every other problem, a rejected request
        // included, gets the broader cable hint.
        return problem == MicrophoneDriverProblem.EndpointsSwitchedOff ? SwitchOnHint : CableHint;
    }

    /// <summary>A status, judged.</summary>
    /// <param name="status">The driver's state, gathered.</param>
    /// <param name="preference">Which cable the host configures.</param>
    public static MicrophoneAvailability Judge(
        MicrophoneDriverStatus status,
        MicrophoneCablePreference preference = MicrophoneCablePreference.GalneviaDriver)
    {
        ArgumentNullException.ThrowIfNull(status);

        var finding = status.FindCable(preference);

        if (finding.IsFound)
        {
            // Reason is empty whenever the verb is available.
            return new MicrophoneAvailability(true, string.Empty, finding.Warnings);
        }

        // When the cable is not offered only because the endpoint list could not be opened,
        // while the device queries succeeded and a driver device is running, the verb stays
        // available and the unreadable list becomes a warning.
        if (finding.Problem == MicrophoneDriverProblem.EndpointsMissing &&
            status.EndpointsErrorKind == MicrophoneFailureKind.AccessDenied &&
            status.DevicesError == null &&
            status.Devices.Any(device => device.IsRunning))
        {
            return ParkedCheck(status, finding);
        }

        // Only RequestRejected and CableDisabled gain a hint here; for example, a disabled cable
        // yields the finding's reason, then "; " and SwitchOnHint, while other problems keep the
        // reason alone.
        var hint = finding.Problem switch
        {
            MicrophoneDriverProblem.NotRunning => "; " + InstallHint,
            MicrophoneDriverProblem.EndpointsSwitchedOff => "; " + SwitchOnHint,
            _ => string.Empty,
        };

        return new MicrophoneAvailability(false, finding.Reason + hint, finding.Warnings);
    }

    /// <summary>
    /// The verb, judged while the driver is running but its endpoints cannot be read yet: it is
    /// available, with the read error added to the finding's warnings.
    /// </summary>
    private static MicrophoneAvailability ParkedCheck(MicrophoneDriverStatus status, MicrophoneCableFinding finding)
    {
        // The read error goes after the finding's own warnings, and ToArray materialises the
        // sequence so the record holds a fixed list.
        var warnings = finding.Warnings.Concat(new[]
        {
            "the audio endpoints cannot be read yet (" + status.EndpointsError +
            "); they are looked for when a microphone is offered",
        });

        return new MicrophoneAvailability(true, string.Empty, warnings.ToArray());
    }
}
