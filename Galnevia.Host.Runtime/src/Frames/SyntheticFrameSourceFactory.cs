/*
 * Builds a synthetic source for each requested monitor and keeps every one it created in a list
 * guarded by one lock. A static flag held here is pushed to all listed sources when set and given
 * to each new source at creation. Create drops disposed sources from the list before adding the
 * new one. Sources returns a filtered copy. FailAll poisons each source currently listed and each
 * one created after it.
 */
using System.Collections.Generic;
using System.Linq;

using Galnevia.Host.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Frames;

/// <summary>
/// The stub driver, probed alongside the daemon: hand back a
/// <see cref="SyntheticFrameSource"/> for every known monitor and feed and let the first client
/// confirm the picture decodes (src/db/card.md →) Capture strategies). Since src/db/journal/14.md the
/// sources are built per client under a
/// leased feed (src/db/card.md →) What a capture strategy must provide), so the static switch outlives
/// one source: a session that switches feeds rebuilds its still image, and without
/// the setting on the replacement the still client would revert to motion.
/// </summary>
public sealed class SyntheticFrameSourceFactory : IFrameSourceFactory
{
    /// <summary>
    /// Guards both _sources and _static, so the flag and the set of sources it is applied to change
    /// together.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<SyntheticFrameSource> _sources = new();
    private bool _static;
    private string? _failMessage;

    public bool IsStatic
    {
        get
        {
            lock (_gate)
            {
                return _static;
            }
        }

        set
        {
            lock (_gate)
            {
                // Setting the flag under the same lock as Create means no source can be created
                // with the old value after this loop has passed it.
                _static = value;
                foreach (var source in _sources)
                {
                    source.IsStatic = value;
                }
            }
        }
    }

    /// <summary>
    /// Every source created and not since disposed, oldest first (src/db/18): the client
    /// daemon's aggregate diagnostics message describes each synthetic capture's current
    /// geometry through it. A compact snapshot under the factory lock — disposed sources leave
    /// the set at dispose (src/db/journal/14.md), and a source still in it but finished answers
    /// <c>DiagnosticSource == null</c> as gone.
    /// </summary>
    public IReadOnlyList<SyntheticFrameSource> Sources
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy taken under the lock. Disposed sources can linger in the list
                // until the next Create, so they are filtered out here too.
                return [.. _sources.Where(static s => !s.IsDisposed)];
            }
        }
    }

    public IFrameSource Create(MonitorDescriptor monitor, VirtualDisplay display)
    {
        ArgumentNullException.ThrowIfNull(display);

        lock (_gate)
        {
            // Dispose is the dormant registry's vacancy test (src/db/journal/14.md); drop such captures.
            _sources.RemoveAll(static s => s.IsDisposed);

            // The new source starts with the factory's current static flag and the monitor's own
            // shape and refresh rate.
            var source = new SyntheticFrameSource(monitor.Id, monitor.Width, monitor.Height, monitor.RefreshHz, _static);
            _sources.Add(source);
            if (_failMessage is not null)
            {
                source.Fail(_failMessage);
            }

            return source;
        }
    }

    /// <summary>
    /// Failure injection for tests (src/db/journal/13.md): poison every source created here, including
    /// the ones a later redefinition builds — the state the hardware daemon is in
    /// once it dies and its stream reconnects to nothing.
    /// </summary>
    public void FailAll(string message)
    {
        lock (_gate)
        {
            _failMessage = message;
            foreach (var source in _sources)
            {
                source.Fail(message);
            }
        }
    }
}
