/*
 * Builds one status snapshot from the runtime, the input injector, the guard check and the current
 * input desktop. Every age in the snapshot is measured against a single tick reading. Picture ages
 * come from a PictureAges instance held across calls, so each Read depends on the previous one.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Streamer.Platform;

namespace Galnevia.Host.Streamer.Diagnostics;

// What the pulse reports now: the session state, how old each stream's picture is, the last injection, how long the guard has failed, the desktop.
internal sealed class PulseFacts
{
    private readonly HostRuntime _runtime;
    private readonly InputInjectorAdapter _injector;
    private readonly GuardSelfCheck _guard;
    private readonly PictureAges _pictures = new();

    public PulseFacts(HostRuntime runtime, InputInjectorAdapter injector, GuardSelfCheck guard)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _injector = injector ?? throw new ArgumentNullException(nameof(injector));
        _guard = guard ?? throw new ArgumentNullException(nameof(guard));
    }

    public StreamerPulse Read()
    {
        // This one reading is used for the picture ages, the input age and the guard's failing
        // time, so all of them refer to the same instant.
        long now = Environment.TickCount64;
        // The statistics are fetched here. The Select is not run until Update enumerates it.
        var picturesFrom = _runtime.Streams.GetStatistics().Select(s => (s.StreamId, s.FramesCaptured));
        return new StreamerPulse(
            _runtime.State.ToString(),
            _runtime.Orchestrator.CurrentSessionId?.ToString(),
            _pictures.Update(picturesFrom, now),
            _injector.LastInputAt is long at ? (now - at) / 1000.0 : null,
            _guard.FailingSeconds(now),
            Galnevia.Host.Platform.Sessions.InputDesktop.CurrentName());
    }
}
