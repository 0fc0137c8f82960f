/*
 * Turns a failed microphone open into a description of the programs that keep the cable busy, and
 * lets callers re-check, ask to close, end and wait for one of them. Describe resolves each
 * process id in the failure's occupancy to a program, keeps each program once, counts the ones it
 * cannot resolve, and adds notes for the other causes the occupancy records. Each occupant is
 * handed out as an OccupantId of process id and creation time, and every later call converts it
 * back to a ProgramIdentity, so a new process that reuses the id is never taken for it. Look, ask
 * and end each run on their own thread, and every look builds a fresh audio system and disposes
 * it.
 */
using Galnevia.Host.Platform.Audio.Microphone;
using Galnevia.Host.Platform.Processes;
using Galnevia.Host.Runtime.Devices;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Looks at, asks and ends the program that keeps the redirected microphone cable busy, as an
/// <see cref="IOccupantCloser"/>.
/// </summary>
/// <remarks>
/// <para>
/// Looking at a program, asking it to close and ending it each run on their own operating-system
/// thread. What is handed over is which program that is, by its id and creation time.
/// </para>
/// </remarks>
/// <param name="createSystem">
/// Creates the audio system that the cable and its occupancy are read from.
/// </param>
/// <param name="devices">Lists this PC's sound cards, for checking who plays into the cable.</param>
/// <param name="preference">Which cable is preferred.</param>
/// <param name="programs">Looks at the programs running here.</param>
/// <param name="closer">
/// Asks one program to close, ends one, and waits for one to exit.
/// </param>
/// <param name="logger">Records what could not be looked at.</param>
internal sealed class MicrophoneOccupants(
    Func<IMicrophoneAudioSystem> createSystem,
    IDriverDeviceReader devices,
    MicrophoneCablePreference preference,
    IProgramCatalog programs,
    IProgramCloser closer,
    ILogger logger) : IOccupantCloser
{
    private readonly Func<IMicrophoneAudioSystem> _createSystem = createSystem
        ?? throw new ArgumentNullException(nameof(createSystem));
    private readonly IDriverDeviceReader _devices = devices
        ?? throw new ArgumentNullException(nameof(devices));
    /// <summary>
    /// Handed to FindCable on every look, so each re-check searches for the same preferred cable.
    /// </summary>
    private readonly MicrophoneCablePreference _preference = preference;
    private readonly IProgramCatalog _programs = programs ?? throw new ArgumentNullException(nameof(programs));
    private readonly IProgramCloser _closer = closer ?? throw new ArgumentNullException(nameof(closer));
    private readonly ILogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <inheritdoc />
    public DeviceOccupancy Describe(MicrophoneOpenException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // A failure that carries no occupancy is rejected rather than described as empty.
        var occupancy = failure.Occupancy
            ?? throw new ArgumentException("The failure holds no occupancy.", nameof(failure));
        var occupants = new List<OccupantProgram>();
        // Several process ids can resolve to one program identity; only the first adds an entry,
        // so each program is listed once.
        var identities = new HashSet<ProgramIdentity>();
        var unnamed = 0;

        // Ids of zero or below are skipped entirely: they are neither named nor counted as
        // unnamed.
        foreach (var processId in occupancy.ProcessIds.Where(static id => id > 0))
        {
            ProgramInfo? program = null;
            // A lookup that throws is logged and then handled like a null result, so one bad id is
            // counted as unnamed instead of aborting the whole description.
            try
            {
                program = _programs.Resolve((uint)processId);
            }
            catch (Exception error)
            {
                _logger.LogWarning(
                    error,
                    "Process {ProcessId}, which plays into the cable, could not be looked at",
                    processId);
            }

            if (program is null)
            {
                // It may already have ended; it is counted without a name.
                unnamed++;
                continue;
            }

            if (identities.Add(program.Identity))
            {
                occupants.Add(Of(program));
            }
        }

        var notes = new List<string>();

        if (occupancy.SystemSounds)
        {
            notes.Add("the system sounds of Windows play into it");
        }

        if (occupancy.DefaultPlayback)
        {
            notes.Add(
                "it is a default playback device of this PC; select a different Windows sound output to use the redirected microphone");
        }

        if (occupancy.ExclusiveUse)
        {
            notes.Add("another program uses it for itself");
        }

        // The count becomes one sentence: for example, 3 unresolved ids give "3 more programs play
        // into it that cannot be named".
        if (unnamed > 0)
        {
            notes.Add(
                unnamed == 1
                    ? "one more program plays into it that cannot be named"
                    : $"{unnamed} more programs play into it that cannot be named");
        }

        // The product name is empty when the failure names no cable.
        return new DeviceOccupancy(failure.Cable?.ProductName ?? string.Empty, occupants, notes);
    }

    /// <summary>
    /// The two permissions are copied from the verdict at the moment of describing; Look reads them
    /// again, so a later reading can differ.
    /// </summary>
    private static OccupantProgram Of(ProgramInfo program) => new(
        Id(program.Identity),
        program.FileName,
        program.DisplayName,
        program.Verdict.MayAskToClose,
        program.Verdict.MayEnd);

    private static OccupantId Id(ProgramIdentity identity) => new(identity.ProcessId, identity.CreationTime);

    private static ProgramIdentity Identity(OccupantId id) => new(id.ProcessId, id.CreatedAt);

    /// <inheritdoc />
    public async ValueTask<OccupantReading> LookAsync(OccupantId program, CancellationToken cancellationToken)
    {
        // WaitAsync only stops the waiting when the token is cancelled; the look keeps running on
        // its thread and its result is dropped.
        return await DedicatedThread.Run(
                "Galnevia program look",
                () => Look(program))
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<OccupantAsk> AskToCloseAsync(OccupantId program, CancellationToken cancellationToken)
    {
        var result = await DedicatedThread.Run(
                "Galnevia program ask",
                () => _closer.AskToClose(Identity(program)))
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        // Any outcome not listed here, including values added later, is reported as NotAllowed.
        return result.Outcome switch
        {
            ProgramAsk.Asked => OccupantAsk.Asked,
            ProgramAsk.AlreadyGone => OccupantAsk.Gone,
            ProgramAsk.NotAllowed when result.Refusal == ProgramRefusal.None => OccupantAsk.NoWindow,
            _ => OccupantAsk.NotAllowed,
        };
    }

    /// <inheritdoc />
    public async ValueTask<OccupantEnd> EndAsync(OccupantId program, CancellationToken cancellationToken)
    {
        var result = await DedicatedThread.Run(
                "Galnevia program end",
                () => _closer.End(Identity(program)))
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        // As with asking, every unlisted outcome (one that still runs) is reported as AccessDenied.
        return result.Outcome switch
        {
            ProgramEnd.NotAllowed => OccupantEnd.NotAllowed,
            ProgramEnd.Ended => OccupantEnd.Ended,
            ProgramEnd.AlreadyGone => OccupantEnd.Gone,
            _ => OccupantEnd.AccessDenied,
        };
    }

    /// <inheritdoc />
    public async ValueTask<bool> WaitForExitAsync(
        OccupantId program, TimeSpan timeout, CancellationToken cancellationToken) =>
        await _closer.WaitForExitAsync(Identity(program), timeout, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Checks run in order: the program still exists, the audio system opens, a cable is found, the
    /// cable does not own its endpoints, the occupancy is known, and the program is among those
    /// playing into the cable. A failed check returns Gone when the program is shown not to occupy
    /// the cable, and Unknown when that could not be determined. Only the Occupying result carries
    /// real permissions; every other result gives false for both.
    /// </summary>
    private OccupantReading Look(OccupantId program)
    {
        try
        {
            var identity = Identity(program);
            // The lookup uses both id and creation time, so null means the program ended or its id
            // now belongs to another process.
            var current = _programs.Find(identity);

            if (current is null)
            {
                return new OccupantReading(OccupantStanding.Gone, false, false, "no program with this id and creation time runs");
            }

            IMicrophoneAudioSystem system;
            try
            {
                // A new audio system is created on every look and disposed by the using block
                // below, so no state is carried from one look to the next.
                system = _createSystem();
            }
            catch (Exception error)
            {
                return new OccupantReading(
                    OccupantStanding.Unknown,
                    false,
                    false,
                    "the audio system cannot be used: " + error.GetType().Name + ": " + error.Message);
            }

            using (system)
            {
                var status = MicrophoneDriverStatus.Collect(system, _devices);
                var cable = status.FindCable(_preference);

                if (!cable.IsFound)
                {
                    // If the driver cannot be seen, that is not a finding either way.
                    return cable.Problem == MicrophoneDriverProblem.AudioSystemUnreadable
                        ? new OccupantReading(OccupantStanding.Unknown, false, false, cable.Reason)
                        : new OccupantReading(
                            OccupantStanding.Gone,
                            false,
                            false,
                            "no cable carries the microphone now: " + cable.Reason);
                }

                // IsFound was checked just above, so Cable is taken to be set here.
                var endpoint = cable.Cable!;

                if (endpoint.OwnsEndpoints)
                {
                    return new OccupantReading(
                        OccupantStanding.Gone,
                        false,
                        false,
                        endpoint.ProductName + " is the cable now, and nobody else plays into it");
                }

                var occupancy = MicrophoneCableOccupancy.Check(system, endpoint, Environment.ProcessId, false);

                if (occupancy.Verdict == CableOccupancyVerdict.Unknown)
                {
                    return new OccupantReading(OccupantStanding.Unknown, false, false, occupancy.Reason);
                }

                // Unlike in Describe, a Resolve that throws here is not caught for each id; it
                // reaches the outer catch and turns the whole reading into Unknown.
                foreach (var processId in occupancy.ProcessIds.Where(static id => id > 0))
                {
                    var holder = _programs.Resolve((uint)processId);

                    // The whole identity must match, so a process that reuses the id with a
                    // different creation time does not count as the program.
                    if (holder is not null && holder.Identity == identity)
                    {
                        // The permissions come from the verdict read by Find during this look, not
                        // from the one copied when Describe ran.
                        return new OccupantReading(
                            OccupantStanding.Occupying,
                            current.Verdict.MayAskToClose,
                            current.Verdict.MayEnd,
                            $"it plays into {endpoint.ProductName}; {current.Verdict}");
                    }
                }

                return new OccupantReading(
                    OccupantStanding.Gone,
                    false,
                    false,
                    "it no longer plays into " + endpoint.ProductName);
            }
        }
        catch (Exception error)
        {
            // Any other failure during the look is logged and reported as Unknown with the
            // exception's type and message.
            _logger.LogWarning(error, "Looking at the program {Program} again failed", program);
            return new OccupantReading(OccupantStanding.Unknown, false, false, error.GetType().Name + ": " + error.Message);
        }
    }
}
