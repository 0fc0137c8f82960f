/*
 * Holds one session's device bookkeeping: the slot table, relays being retired, a media array
 * indexed by byte id, per-id occupant tables and the optional print service, with Sync as the lock
 * object for that bookkeeping. Shared services such as the channel, options, counters, logger and
 * clock come from the owning redirector. The rate limiters and the occupant-close gate are built
 * per scope from those options and that clock. Two volatile flags let callers refuse new device
 * work, and End sets both. Cancellations go to the thread pool, so callbacks never run on the
 * caller's stack.
 */
using System.Threading;
using Galnevia.Host.Core;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Galnevia.Transport;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// One session's device table and its guarded lifecycle.
/// </summary>
internal sealed class DeviceScope
{
    private volatile bool _gateOpen = true;
    private volatile bool _ended;

    public DeviceScope(DeviceRedirector owner, DeviceSessionStart start, long generation)
    {
        Owner = owner;
        SessionId = start.SessionId;
        Diagnostics = new DeviceSessionDiagnostics(start.SessionId);
        ClientName = start.ClientName;
        Generation = generation;
        // Each scope gets its own limiters and close gate, so one session's offers and closes
        // never draw on another session's budget.
        OfferLimiter = new WindowRateLimiter(
            8, DeviceRedirector.OfferWindow, owner.Time);
        CloseRequestLimiter = new WindowRateLimiter(
            8, DeviceRedirector.CloseRequestWindow, owner.Time);
        Closing = new OccupantCloseGate(
            owner.Options.OccupantCloseInterval, owner.Options.MaxOccupantClosesPerWindow,
            owner.Options.OccupantCloseWindow, owner.Time);
    }

    public DeviceRedirector Owner { get; }
    public SessionId SessionId { get; }
    public DeviceSessionDiagnostics Diagnostics { get; }
    public string ClientName { get; }
    public long Generation { get; }
    public IDeviceChannel Channel => Owner.ClientChannel;
    public DeviceRedirectorOptions Options => Owner.Options;
    public DeviceCounters Counters => Owner.Counters;
    public ILogger Logger => Owner.Logger;
    public TimeProvider Time => Owner.Time;

    public WindowRateLimiter OfferLimiter { get; }
    public WindowRateLimiter CloseRequestLimiter { get; }
    public OccupantCloseGate Closing { get; }

    // Close checks may run concurrently, so the budget is a bound, not a best effort.
    private int _closeChecks;
    private PrintService? _printing;

    /// <summary>
    /// The number of occupant checks the session may run at once.
    /// </summary>
    internal const int MaxCloseChecks = 4;

    public bool TryEnterCloseCheck()
    {
        // The count is incremented first and then checked. Example: with four checks active, the
        // fifth increment reaches 5, fails the bound and is undone, so at most MaxCloseChecks
        // callers hold a slot. A caller that got true must call LeaveCloseCheck exactly once.
        if (Interlocked.Increment(ref _closeChecks) <= MaxCloseChecks)
            return true;
        Interlocked.Decrement(ref _closeChecks);
        return false;
    }

    public void LeaveCloseCheck() => Interlocked.Decrement(ref _closeChecks);

    /// <summary>Synchronizes the scope's bookkeeping.</summary>
    public object Sync { get; } = new();
    public Dictionary<byte, DeviceSlot> Slots { get; } = new();
    public HashSet<DeviceRelay> Retiring { get; } = new();
    /// <summary>
    /// With 256 entries there is one for every byte value, so any redirect id indexes the array
    /// directly.
    /// </summary>
    public DeviceRelay?[] Media { get; } = new DeviceRelay?[256];
    public Dictionary<byte, OccupantTable> Occupants { get; } = new();
    /// <summary>The session's print service, if any.</summary>
    public PrintService? Printing
    {
        // Volatile access lets a print service set on one thread be seen on others without taking
        // Sync.
        get => Volatile.Read(in _printing);
        set => Volatile.Write(ref _printing, value);
    }
    public CancellationTokenSource Cancellation { get; } = new();

    public bool GateOpen => _gateOpen;
    public bool Ended => _ended;

    /// <summary>
    /// Cancels the session-wide source. Any source linked to its token, as DeviceSlot.BeginCreation
    /// creates, is cancelled along with it.
    /// </summary>
    public void CancelCreations() => CancelInBackground(Cancellation);

    // Cancellation callbacks run inline on the cancelling thread; the cancel is queued so they
    // never run in the caller's frame.
    internal static void CancelInBackground(CancellationTokenSource source) =>
        ThreadPool.UnsafeQueueUserWorkItem(static state =>
        {
            try { state.Cancel(); }
            catch (ObjectDisposedException) { } // the source was disposed meanwhile
        }, source, preferLocal: false);

    /// <summary>Opens or closes the gate for device work.</summary>
    public void SetGate(bool open) => _gateOpen = open;

    /// <summary>Closes the gate and marks the scope ended.</summary>
    public void End()
    {
        // The gate is closed before ended is set. Both writes are volatile, so a reader that sees
        // Ended true also sees the gate closed.
        _gateOpen = false;
        _ended = true;
    }
}
