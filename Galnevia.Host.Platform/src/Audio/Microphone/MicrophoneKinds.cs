/*
 * The named values the microphone code decides with: which cable, which preference, why a cable
 * was refused, how an endpoint was recognised, why the feed was chosen and whether the cable is
 * occupied; and the options and report of the endpoint switch.
 */
namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>The products that can carry the microphone.</summary>
public enum MicrophoneCableKind
{
    /// <summary>Galnevia's own audio driver, whose endpoints Galnevia owns.</summary>
    GalneviaDriver,

    /// <summary>VB-Audio Virtual Cable.</summary>
    VbCable,

    /// <summary>Steam Streaming Microphone.</summary>
    SteamStreamingMicrophone,
}

/// <summary>Which cable is used when more than one can carry the microphone.</summary>
public enum MicrophoneCablePreference
{
    /// <summary>The own driver when it is there, otherwise the first foreign cable found.</summary>
    Auto,

    GalneviaDriver,

    VbCable,

    SteamStreamingMicrophone,
}

/// <summary>Why no cable can carry the microphone; <see cref="None"/> when one can.</summary>
public enum MicrophoneDriverProblem
{
    None,

    /// <summary>The build of Windows is older than the driver installs on.</summary>
    WindowsTooOld,

    /// <summary>The cable is not installed.</summary>
    NotInstalled,

    /// <summary>The cable's device could not be found.</summary>
    NotFound,

    /// <summary>The driver is installed but its device does not run.</summary>
    NotRunning,

    /// <summary>A foreign cable is installed but Windows has not started its device.</summary>
    NotStarted,

    /// <summary>The endpoints of this PC cannot be read.</summary>
    AudioSystemUnreadable,

    /// <summary>The cable runs but an endpoint of it is not among the endpoints.</summary>
    EndpointsMissing,

    /// <summary>An endpoint of the cable is switched off in the sound settings.</summary>
    EndpointsSwitchedOff,

    /// <summary>More than one endpoint claims to be the same end of the cable.</summary>
    EndpointsAmbiguous,
}

/// <summary>What kind of failure ended an attempt to open the microphone.</summary>
public enum MicrophoneFailureKind
{
    Other,

    /// <summary>The audio service is not running or cannot be reached.</summary>
    ServiceUnavailable,

    AccessDenied,

    /// <summary>A component, the cable or an endpoint of it, is missing.</summary>
    ComponentMissing,

    /// <summary>An endpoint of the cable is switched off.</summary>
    EndpointsSwitchedOff,

    /// <summary>A foreign cable is switched off in the sound settings of Windows.</summary>
    CableDisabled,

    /// <summary>Somebody else plays into the cable.</summary>
    CableOccupied,
}

/// <summary>The endpoints of Galnevia's audio driver.</summary>
public enum GalneviaEndpointKind
{
    Speakers,
    Feed,
    Microphone,
}

/// <summary>The independent ways an endpoint of the driver is recognised by.</summary>
public enum RecognitionWay
{
    /// <summary>The property the driver sets on its endpoints.</summary>
    KindProperty,

    /// <summary>The reference string and device of the KS filter.</summary>
    KsFilter,

    /// <summary>The adapter's name and the endpoint's form factor.</summary>
    FormFactor,
}

/// <summary>What one way says about an endpoint.</summary>
public enum WayAnswer
{
    NoAnswer,
    Ours,
    NotOurs,
}

/// <summary>The verdict over all ways.</summary>
public enum RecognitionVerdict
{
    NotOurs,
    Doubtful,
    Ours,
}

/// <summary>Which rule chose the feed among the playback endpoints of a cable.</summary>
public enum FeedChoiceRule
{
    OnlyOne,
    FormFactor,
    TopologyPin,
    EndpointId,
}

/// <summary>Whether anything else plays into the cable.</summary>
public enum CableOccupancyVerdict
{
    Unknown,
    Free,
    Occupied,
}

/// <summary>How <see cref="MicrophoneEndpointSwitch"/> switches and waits.</summary>
public sealed record MicrophoneSwitchOptions
{
    /// <summary>Whether the microphone is made the default recording device.</summary>
    public bool MakeDefault { get; init; } = true;

    /// <summary>How long an endpoint has to change state.</summary>
    public TimeSpan StateTimeout { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>How often the state is read while it is waited for.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(50);

    /// <summary>What stamps the journal entries; the system clock when left out.</summary>
    public TimeProvider? Clock { get; init; }

    /// <summary>What to tell a person about what is being done.</summary>
    public Action<string>? Log { get; init; }
}

/// <summary>What a restore gave back and what stays written down for the next one.</summary>
public sealed record MicrophoneRestoreReport(IReadOnlyList<string> Restored, IReadOnlyList<string> Pending)
{
    /// <summary>The report of a restore that found nothing to give back.</summary>
    public static MicrophoneRestoreReport Nothing { get; } = new([], []);

    /// <summary>Whether nothing stays written down.</summary>
    public bool IsClean => Pending.Count == 0;
}
