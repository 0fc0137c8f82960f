/*
 * Keeps running pointer counters for one host session and logs them, plus optional window
 * statistics, whenever the interval says a snapshot is due. Received and QueueFull are bumped from
 * the read loop with interlocked increments, while Invalid, Absolute and Relative use plain
 * increments. Sample, called from the pump loop, reads all of them into one log line.
 */
using Galnevia.Host.Core;
using Galnevia.Protocol;
using Galnevia.Transport;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime;

/// <summary>
/// Per-session pointer ledgers for the host.
/// </summary>
internal sealed class HostPointerMotion
{
    /// <summary>
    /// Built from the supplied clock; Sample asks it whether a log is due for the given ping.
    /// </summary>
    private readonly PointerTraceInterval _interval;
    /// <summary>
    /// Nothing in this class resets these counters, so every log line carries totals since
    /// construction.
    /// </summary>
    private long _packets;
    private long _queueDrops;
    private long _invalid;
    private long _absolute;
    private long _relative;
    private long _applied;

    public HostPointerMotion(TimeProvider clock)
    {
        _interval = new PointerTraceInterval(clock);
    }

    /// <summary>A datagram arrived for the session, valid or not (read loop only).</summary>
    public void Received() => Interlocked.Increment(ref _packets);

    /// <summary>A datagram was dropped because the inbox was full.</summary>
    public void QueueFull() => Interlocked.Increment(ref _queueDrops);

    public void Invalid() => _invalid++;
    public void Absolute() => _absolute++;

    /// <summary>One relative move; moves that were not applied do not count as applied.</summary>
    public void Relative(bool applied)
    {
        // Every relative move counts here, whether applied or not. The logged notApplied is
        // derived as relative minus applied; for example, 10 moves with 7 applied log
        // notApplied=3.
        _relative++;
        if (applied)
        {
            _applied++;
        }
    }

    /// <summary>Logs the next ledger snapshot if an interval is due (pump loop only),
    /// plus the window statistics for that session when a sampler is given and returns some.</summary>
    public void Sample(SessionId session, ulong ping, ILogger logger,
        Func<SessionId, PointerWindowStatistics?>? sampleWindows = null)
    {
        // When no interval is due, nothing is logged and the sampler is not called.
        if (!_interval.Due(ping))
        {
            return;
        }

        try
        {
            // Interlocked.Read pairs with the read loop's Interlocked.Increment and returns the
            // whole 64-bit value.
            logger.LogInformation(
                "Pointer motion host session={SessionId} ping={Ping} packets={Packets} " +
                "queueDrops={QueueDrops} invalid={Invalid} absolute={Absolute} relative={Relative} " +
                "applied={Applied} notApplied={NotApplied}",
                session, ping, Interlocked.Read(ref _packets), Interlocked.Read(ref _queueDrops),
                _invalid, _absolute, _relative, _applied, _relative - _applied);

            // A missing sampler, or one returning null, leaves just the ledger line for this
            // interval.
            var window = sampleWindows?.Invoke(session);
            if (window != null)
            {
                logger.LogInformation(
                    "Pointer window host session={SessionId} ping={Ping} watch={Watch} " +
                    "insideFree={InsideFree} insideCaptured={InsideCaptured} " +
                    "outsideFree={OutsideFree} outsideCaptured={OutsideCaptured} " +
                    "withinWindow={WithinWindow} clipUnknown={ClipUnknown} unknown={Unknown}",
                    session, ping, window.Watch, window.InsideFree, window.InsideCaptured,
                    window.OutsideFree, window.OutsideCaptured, window.WithinWindow,
                    window.ClipUnknown, window.Unknown);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Diagnostics must never destabilize motion delivery.
        }
    }
}
