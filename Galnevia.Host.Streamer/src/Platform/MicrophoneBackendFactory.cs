/*
 * Decides at start-up whether this host offers microphone redirection, and builds the adapter from
 * a MicrophoneBackendEnvironment. Create collects the driver status, judges availability against
 * the cable preference, and returns null when it is unavailable. CreateForOffers always returns an
 * adapter and only logs whether a cable is present now. Both build through Make, which uses the
 * environment's single cached clean-up, so the clean-up started by the internal RemoveLeftovers is
 * the one later sessions journal into. The public RemoveLeftovers instead runs a separate leftover
 * pass over the journal in a data directory.
 */
using Galnevia.Host.Runtime.Devices;
using Galnevia.Host.Platform.Audio.Microphone;
using Galnevia.Host.Platform.Processes;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>The wiring the microphone is created from, made testable.</summary>
internal sealed class MicrophoneBackendEnvironment
{
    /// <summary>Not created by this environment: COM must already be initialised on the calling thread and stay in its multithreaded apartment.</summary>
    public Func<IMicrophoneAudioSystem> CreateSystem { get; init; } = () => new WasapiMicrophoneSystem();

    /// <summary>
    /// The default Plug and Play reader; tests can supply their own through init.
    /// </summary>
    public IDriverDeviceReader Devices { get; init; } = new PnpDriverDeviceReader();

    /// <summary>
    /// Passed as it is to MicrophoneDriverStatus.Collect; it stays null unless set.
    /// </summary>
    public int? WindowsBuild { get; init; }

    /// <summary>
    /// Folder of the clean-up journal, read when CleanUp first builds the clean-up.
    /// </summary>
    public string DataDirectory { get; init; } = MicrophoneBackendFactory.DefaultDataDirectory;

    public MicrophoneBackendOptions Options { get; init; } = new();

    /// <summary>
    /// Null lets the adapter create the real catalog; Closer below works the same way.
    /// </summary>
    public IProgramCatalog? Programs { get; init; }

    public IProgramCloser? Closer { get; init; }

    /// <summary>
    /// Built once per environment and cached under _gate, so every adapter made from it and
    /// RemoveLeftovers share one clean-up and one journal. After the first call, the loggers passed
    /// in are not used.
    /// </summary>
    internal MicrophoneCleanUp CleanUp(ILoggerFactory loggers)
    {
        ArgumentNullException.ThrowIfNull(loggers);

        lock (_gate)
            return _cleanUp ??= new MicrophoneCleanUp(CreateSystem, MicrophoneJournal.InDirectory(DataDirectory), loggers.CreateLogger("Microphone"), Options);
    }

    private readonly object _gate = new();
    private MicrophoneCleanUp? _cleanUp;
}

/// <summary>How the microphone of this host is shared between Galnevia and the audio driver.</summary>
public static class MicrophoneBackendFactory
{
    /// <summary>
    ///   Removes what an earlier session of the microphone left behind, using the journal in the data directory.
    /// </summary>
    public static MicrophoneRestoreReport RemoveLeftovers(ILoggerFactory loggers, string? dataDirectory = null) =>
        MicrophoneLeftovers.Remove(
            (loggers ?? throw new ArgumentNullException(nameof(loggers))).CreateLogger("Microphone"),
            new MicrophoneBackendEnvironment().CreateSystem,
            dataDirectory ?? DefaultDataDirectory);

    /// <summary>Where the journal of the microphone is kept unless another folder is asked for.</summary>
    public static string DefaultDataDirectory
    {
        // The machine-wide application data folder, so the journal path is the same whichever
        // account runs the host.
        get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galnevia");
    }

    /// <summary>
    ///   Returns the microphone of this host, or null when redirection of the microphone is not available on this PC.
    /// </summary>
    public static IMicrophoneBackend? Create(ILoggerFactory loggers, string? dataDirectory = null, MicrophoneBackendOptions? options = null) =>
        Create(loggers, new MicrophoneBackendEnvironment
        {
            DataDirectory = dataDirectory ?? DefaultDataDirectory,
            Options = options ?? new()
        });

    /// <summary>
    /// Warnings are logged whether redirection is available or not; when it is not, the reason is
    /// logged first and null is returned.
    /// </summary>
    internal static IMicrophoneBackend? Create(ILoggerFactory loggers, MicrophoneBackendEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(loggers);
        ArgumentNullException.ThrowIfNull(environment);

        ILogger logger = loggers.CreateLogger("Devices");
        MicrophoneDriverStatus status = MicrophoneDriverStatus.Collect(environment.CreateSystem, environment.Devices, environment.WindowsBuild);
        MicrophoneAvailability availability = MicrophoneAvailability.Judge(status, environment.Options.CablePreference);
        if (!availability.IsAvailable)
            logger.LogWarning("Redirection of the microphone is not available on this PC: {Reason}", availability.Reason);

        foreach (string warning in availability.Warnings)
            logger.LogWarning("Redirection of the microphone: {Warning}", warning);
        if (!availability.IsAvailable)
            return null;

        // Availability does not require a cable to be found now; when none is found, the log says
        // it is looked for when a microphone is offered.
        MicrophoneCableFinding cable = status.FindCable(environment.Options.CablePreference);
        logger.LogInformation(
            "Redirection of the microphone is available: Windows build {Build}, the audio driver's device {Device}, " +
            "feed '{Feed}' and microphone '{Microphone}', {Default}",
            status.WindowsBuild,
            string.Join(", ", status.Devices.Select(device => device.InstanceId)),
            cable.Cable?.Feed.Name ?? "(looked for when a microphone is offered)",
            cable.Cable?.Microphone.Name ?? "(looked for when a microphone is offered)",
            environment.Options.MakeDefault ? "the microphone becomes the default recording device for a session" : "the default recording device is left alone");

        // The adapter comes from the same Make as CreateForOffers, with the environment's shared
        // clean-up.
        return Make(loggers, environment);
    }

    /// <summary>
    ///   Same as Create, except that no cable being present is not a reason to give the feature up: a microphone of a session made after
    ///   the cable was installed finds it then. Installing a cable while the host carries none is consent to a restart of the audio
    ///   driver, and that decision is asked of the user, not taken here.
    /// </summary>
    internal static IMicrophoneBackend CreateForOffers(ILoggerFactory loggers, MicrophoneBackendEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(loggers);
        ArgumentNullException.ThrowIfNull(environment);

        ILogger logger = loggers.CreateLogger("Devices");

        MicrophoneCablePreference preference = environment.Options.CablePreference;
        MicrophoneDriverStatus status = MicrophoneDriverStatus.Collect(environment.CreateSystem, environment.Devices, environment.WindowsBuild);
        // Unlike Create, no availability judgement is made here; whether a cable is found only
        // changes which line is logged.
        MicrophoneCableFinding finding = status.FindCable(preference);
        foreach (string warning in finding.Warnings)
            logger.LogWarning("Redirection of the microphone: {Warning}", warning);

        if (finding.IsFound)
        {
            logger.LogInformation(
                "Redirection of the microphone is available: Windows build {Build}, {Cable} carries it, feed '{Feed}' and microphone '{Microphone}', {Default}; " +
                "the cable is looked for again whenever a microphone is offered (preference: {Preference})",
                status.WindowsBuild,
                finding.Cable!.ProductName,
                finding.Cable.Feed.Name,
                finding.Cable.Microphone.Name,
                environment.Options.MakeDefault ? "the microphone becomes the default recording device for a session" : "the default recording device is left alone",
                preference);
        }
        else
        {
            // The hint is chosen by the problem the finding reports.
            logger.LogWarning(
                "Redirection of the microphone has no cable to carry it now: {Reason}; the cable is looked for whenever a microphone is offered " +
                "(preference: {Preference}); {Hint}",
                finding.Reason,
                preference,
                MicrophoneAvailability.HintFor(finding.Problem));
        }

        // Always returns an adapter; each open looks for the cable again in
        // GalneviaMicrophone.Open.
        return Make(loggers, environment);
    }

    /// <summary>
    /// Builds the adapter with the environment's cached clean-up instead of a new one from a data
    /// directory.
    /// </summary>
    private static MicrophoneBackendAdapter Make(ILoggerFactory loggers, MicrophoneBackendEnvironment environment) =>
        new(environment.CreateSystem, environment.Devices, environment.CleanUp(loggers), loggers.CreateLogger("Microphone"), environment.Options, environment.Programs, environment.Closer);

    /// <summary>Starts the clean-up of the microphone this environment carries.</summary>
    internal static Task<MicrophoneRestoreReport> RemoveLeftovers(ILoggerFactory loggers, MicrophoneBackendEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(loggers);
        ArgumentNullException.ThrowIfNull(environment);

        // Starts the shared clean-up without a cancellation token and returns its task unawaited.
        return environment.CleanUp(loggers).Start(default);
    }
}
