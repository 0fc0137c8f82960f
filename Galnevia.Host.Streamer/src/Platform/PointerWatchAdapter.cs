/*
 * Turns the pointer watcher's sightings into pointer-state events for the session. The watcher
 * calls Tell with each sighting, and Tell places it on the nearest monitor of the current map and
 * passes the state on. It logs the first twenty sightings and then every hundredth. When a window
 * reader is given, each Start creates a fresh sampler, and every probe the watcher makes is
 * wrapped so its sightings also reach that sampler. Stop and Dispose drop it.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Input;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>Reports whether the pointer is shown, and on which of the client's monitors it is.</summary>
internal sealed class PointerWatchAdapter : IPointerWatch, IDisposable
{
    internal const int ChangesLoggedOneByOne = 20;

    private readonly PointerWatcher _watcher;
    private readonly Func<PointerMap> _map;
    private readonly ISessionEventSink _events;
    private readonly ILogger _logger;
    private readonly Func<PointerSighting, PointerWindow?>? _readWindow;
    private PointerWindowSampler? _sampler;
    /// <summary>
    /// Sightings passed on since the last Start, counted for the log throttle.
    /// </summary>
    private long _told;
    /// <summary>
    /// Numbers each sampler, so every Start that has a window reader gets a new one.
    /// </summary>
    private long _watch;

    /// The raw sightings of the attempt the host is running, if it asked for them.
    public PointerWindowStatistics? WindowStatistics
        => Volatile.Read(in _sampler)?.Statistics;

    internal PointerWatchAdapter(
        Func<PointerMap> map,
        ISessionEventSink events,
        ILogger logger,
        Func<IPointerProbe> makeProbe,
        TimeSpan? interval,
        Func<PointerSighting, PointerWindow?>? readWindow = null)
    {
        _map = map ?? throw new ArgumentNullException(nameof(map));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(makeProbe);
        _readWindow = readWindow;

        _watcher = new PointerWatcher(
            // A fresh probe for every watching, wrapped so that its sightings reach the sampler of the
            // attempt that asked for them.
            () => new ObservedProbe(makeProbe(), this),
            Tell,
            interval);
    }

    public void Start()
    {
        // The count restarts, so each watching logs its first twenty sightings again.
        Interlocked.Exchange(ref _told, 0);
        if (_readWindow is not null)
        {
            // Written before the watcher starts, so the very first look already sees the new
            // sampler.
            Volatile.Write(
                ref _sampler,
                new PointerWindowSampler(Interlocked.Increment(ref _watch), _readWindow, () => Environment.TickCount64));
        }

        _watcher.Start();
    }

    /// Stops watching and drops the attempt's sampler.
    public void Stop()
    {
        // Dropped before stopping, so a look still in flight no longer matches it and does not
        // feed it.
        Volatile.Write(ref _sampler, null);
        _watcher.Stop();
    }

    public void Dispose()
    {
        Volatile.Write(ref _sampler, null);
        _watcher.Dispose();
    }

    private void Tell(PointerSighting sighting)
    {
        PointerMap map = _map();
        // The result is ignored. When no monitor is found, the state carries monitor 0 at 0, 0.
        map.Locate(sighting.X, sighting.Y, out byte monitorId, out ushort x, out ushort y);

        var state = new PointerState(sighting.Shown, monitorId, x, y);

        long count = Interlocked.Increment(ref _told);
        // Counts 1 to 20 are logged, then 100, 200 and so on.
        if (count <= ChangesLoggedOneByOne || count % 100 == 0)
        {
            _logger.LogInformation(
                "Pointer {State} on monitor {Monitor} (told {Count} time(s) since the client was let in)",
                sighting.Shown ? "shown" : "hidden by a program", monitorId, count);
        }

        _events.OnPointerStateChanged(state);
    }

    /// <summary>
    /// A probe that also hands each sighting to the sampler of the attempt that asked for it: a normal run
    /// allocates nothing and takes no lock from this.
    /// </summary>
    private sealed class ObservedProbe : IPointerProbe, IDisposable
    {
        private readonly IPointerProbe _inner;
        private readonly PointerWatchAdapter _owner;

        public ObservedProbe(IPointerProbe probe, PointerWatchAdapter owner)
        {
            _inner = probe;
            _owner = owner;
        }

        public bool TryLook(out PointerSighting sighting)
        {
            // Read before the look and compared again after it.
            PointerWindowSampler? sampler = Volatile.Read(in _owner._sampler);
            bool asked = _inner.TryLook(out sighting);

            if (!asked)
            {
                return false;
            }

            // Only while the sampler current when this look started is still current: a stop or a restart
            // in between must not feed the old attempt's sampler.
            if (sampler is not null && ReferenceEquals(sampler, Volatile.Read(in _owner._sampler)))
            {
                sampler.Observe(sighting);
            }

            return true;
        }

        public void Dispose() => _inner.Dispose();
    }
}
