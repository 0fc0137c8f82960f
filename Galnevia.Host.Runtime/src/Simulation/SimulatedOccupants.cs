/*
 * Fakes the programs that hold a device. Tests add programs and reasons, and the host's look, ask,
 * end and wait calls read and change that state under one lock. A successful ask or end moves a
 * program into the exited set. After that, Find treats it as gone, but Programs still lists it.
 * Every look, ask, end and wait is recorded in Calls, and per-program counts of asks and ends are
 * kept for CountOf. ThrowIfOccupied turns whatever still plays, plus any added reasons, into the
 * occupied-device exception with its occupancy.
 */
using Galnevia.Host.Runtime.Devices;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// An occupant closer that has no programs, as a device does not when nothing is in the way.
/// Tests put programs with <see cref="Add"/> - by default one that would rather go than be
/// asked, which is what most programs do -, and the fakes carry out what is asked of them the
/// way <c>WM_CLOSE</c> does: the window, if there is one, goes and does not have to.
/// </summary>
public sealed class SimulatedOccupants : IOccupantCloser
{
    /// <summary>
    /// Starting point for creation times. Add pre-increments, so the first program gets this value
    /// plus one and each later one gets one more, and two programs added with the same process id
    /// still differ in creation time.
    /// </summary>
    private const long FirstCreationTime = 133_000_000_000_000_000;

    /// <summary>
    /// Guards every collection below and the creation counter; the public lists hand out copies
    /// taken under it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<SimulatedProgram> _programs = [];
    /// <summary>
    /// Exited programs stay in _programs so a test can still inspect them; membership here is what
    /// makes Find, IsRunning and IsInTheWay treat them as gone.
    /// </summary>
    private readonly HashSet<SimulatedProgram> _exited = [];
    /// <summary>
    /// Per program, the asks that went through and the ends that succeeded. Answers of Gone,
    /// NotAllowed, NoWindow or AccessDenied return before this is touched, so they are never
    /// counted.
    /// </summary>
    private readonly Dictionary<SimulatedProgram, (int Asked, int Ended)> _requests = [];
    private readonly List<string> _reasons = [];
    private readonly List<string> _calls = [];
    private long _nextCreation = FirstCreationTime;

    /// <summary>
    /// Gets or sets the name of it in the a room's answer, "Simulated cable" by default.
    /// </summary>
    public string Resource { get; set; } = "Simulated cable";

    /// <summary>Gets or sets a value indicating whether looking shows nothing - the audio system does not answer.</summary>
    public bool CannotBeRead { get; set; }

    /// <summary>Gets what has been done to it, in order, as "look 33245", "ask 33245", "end 33245", or "wait 33245".</summary>
    public IReadOnlyList<string> Calls
    {
        get { lock (_gate) { return [.. _calls]; } }
    }

    /// <summary>Gets the programs that are there, finished or not.</summary>
    public IReadOnlyList<SimulatedProgram> Programs
    {
        get { lock (_gate) { return [.. _programs]; } }
    }

    /// <summary>Gets a value indicating whether anything is still in the way.</summary>
    public bool IsOccupied
    {
        // Added reasons count even with no programs, the same rule ThrowIfOccupied applies.
        get { lock (_gate) { return _reasons.Count > 0 || _programs.Any(IsInTheWay); } }
    }

    /// <summary>Gets or sets the clock the a wait is measured with, the system clock by default.</summary>
    public TimeProvider? TimeProvider { get; set; }

    /// <summary>
    /// Puts a program there, its creation time one after the last one put there.
    /// </summary>
    public SimulatedProgram Add(uint processId, string image, string name = "", Action<SimulatedProgram>? configure = null)
    {
        lock (_gate)
        {
            // The configure callback runs under the lock before the program is listed, so no other
            // call sees a half-configured program.
            SimulatedProgram program = new(this, new OccupantId(processId, ++_nextCreation), image, name);
            configure?.Invoke(program);
            _programs.Add(program);
            return program;
        }
    }

    /// <summary>Puts something that keeps it occupied with nothing in it, the way a driver session does.</summary>
    public void AddReason(string reason)
    {
        lock (_gate)
        {
            _reasons.Add(reason);
        }
    }

    /// <summary>Clears the <see cref="AddReason"/> reasons.</summary>
    public void ClearReasons()
    {
        lock (_gate)
        {
            _reasons.Clear();
        }
    }

    internal void ThrowIfOccupied()
    {
        lock (_gate)
        {
            // Only running programs that still play are reported; a protected one is marked
            // neither closable nor endable.
            OccupantProgram[] programs = [.. _programs.Where(IsInTheWay).Select(program =>
                new OccupantProgram(program.Id, program.Image, program.Name, MayAskToClose: !program.Protected, MayEnd: !program.Protected))];
            // A reason alone is enough to throw, giving an occupancy with an empty program list.
            if (programs.Length > 0 || _reasons.Count > 0)
            {
                throw new DeviceBackendException(Galnevia.Protocol.Session.DeviceFailureCode.Occupied,
                    Resource + " is in use", occupancy: new DeviceOccupancy(Resource, programs, [.. _reasons]));
            }
        }
    }

    internal bool IsRunning(SimulatedProgram program)
    {
        lock (_gate)
        {
            return !_exited.Contains(program);
        }
    }

    internal int CountOf(SimulatedProgram program, bool ending)
    {
        lock (_gate)
        {
            // An unknown program counts zero; ending selects the Ended count, otherwise Asked.
            return _requests.TryGetValue(program, out (int Asked, int Ended) requests) ? ending ? requests.Ended : requests.Asked : 0;
        }
    }

    internal void Exit(SimulatedProgram program)
    {
        lock (_gate)
        {
            _exited.Add(program);
        }
    }

    /// <summary>
    /// A running program that is not Playing does not block the device.
    /// </summary>
    private bool IsInTheWay(SimulatedProgram program) => !_exited.Contains(program) && program.Playing;

    /// <summary>
    /// Exited programs are never found, so look, ask and end answer Gone for them and a wait
    /// returns true.
    /// </summary>
    private SimulatedProgram? Find(OccupantId id) => _programs.FirstOrDefault(program => program.Id == id && !_exited.Contains(program));

    /// <inheritdoc />
    public ValueTask<OccupantReading> LookAsync(OccupantId program, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            _calls.Add($"look {program.ProcessId}");
            // Checked before the lookup, so an unreadable state gives Unknown even for programs
            // that do play.
            if (CannotBeRead)
            {
                return ValueTask.FromResult(new OccupantReading(OccupantStanding.Unknown, false, false, "the audio system does not answer"));
            }

            SimulatedProgram? found = Find(program);
            // A program found but not playing reads as Gone, the same as one that has exited.
            return ValueTask.FromResult(found is not null && IsInTheWay(found)
                ? new OccupantReading(OccupantStanding.Occupying, !found.Protected, !found.Protected, "it plays into the cable")
                : new OccupantReading(OccupantStanding.Gone, false, false, "it has ended or no longer plays into the cable"));
        }
    }

    /// <inheritdoc />
    public ValueTask<OccupantAsk> AskToCloseAsync(OccupantId program, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            _calls.Add($"ask {program.ProcessId}");
            SimulatedProgram? found = Find(program);
            if (found is null)
            {
                return ValueTask.FromResult(OccupantAsk.Gone);
            }

            // The order of checks decides the answer when several flags are set: Protected wins
            // over NoWindow, and neither is counted.
            if (found.Protected)
            {
                return ValueTask.FromResult(OccupantAsk.NotAllowed);
            }

            if (found.NoWindow)
            {
                return ValueTask.FromResult(OccupantAsk.NoWindow);
            }

            (int Asked, int Ended) requests = _requests.GetValueOrDefault(found);
            _requests[found] = (requests.Asked + 1, requests.Ended);
            // A program that ignores close stays running but its ask is still counted; two asks to
            // it leave Asked at 2 while Find still returns it.
            if (!found.IgnoresClose)
            {
                _exited.Add(found);
            }

            return ValueTask.FromResult(OccupantAsk.Asked);
        }
    }

    /// <inheritdoc />
    public ValueTask<OccupantEnd> EndAsync(OccupantId program, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            _calls.Add($"end {program.ProcessId}");
            SimulatedProgram? found = Find(program);
            if (found is null)
            {
                return ValueTask.FromResult(OccupantEnd.Gone);
            }

            if (found.Protected)
            {
                return ValueTask.FromResult(OccupantEnd.NotAllowed);
            }

            // DeniesEnding is only reached for unprotected programs, and neither refusal counts as
            // an end.
            if (found.DeniesEnding)
            {
                return ValueTask.FromResult(OccupantEnd.AccessDenied);
            }

            (int Asked, int Ended) requests = _requests.GetValueOrDefault(found);
            _requests[found] = (requests.Asked, requests.Ended + 1);
            // Ending removes the program even if it ignores close requests.
            _exited.Add(found);
            return ValueTask.FromResult(OccupantEnd.Ended);
        }
    }

    /// <inheritdoc />
    public async ValueTask<bool> WaitForExitAsync(OccupantId program, TimeSpan timeout, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _calls.Add($"wait {program.ProcessId}");
            // A program that is already gone returns true at once, with no wait.
            if (Find(program) is null)
            {
                return true;
            }
        }

        // The lock is released first so a test can end the program meanwhile. The wait always runs
        // the full timeout and then checks once; cancellation throws instead. Setting TimeProvider
        // lets a test advance this wait without real time passing.
        await Task.Delay(timeout, TimeProvider ?? TimeProvider.System, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            return Find(program) is null;
        }
    }
}
