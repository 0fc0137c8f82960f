/*
 * Owns at most one monitor: Follow disposes the current one before starting another, and Bind
 * points the bar's LiveNetwork at that monitor's Current. A bar bound earlier therefore keeps
 * asking a disposed monitor and gets None.
 */
using System.Net;

namespace Galnevia.Client.Sessions;

/// <summary>
/// Which peer the live sampler is reading the session against, and the bar bound to it.
/// </summary>
/// <remarks>
/// Following a new peer stops the sampler of the previous one; a bar bound while no peer is
/// followed is left as it is.
/// </remarks>
internal sealed class LiveSessionNetwork(Func<IPAddress, LiveNetworkSample> read) : IDisposable
{
    private LiveNetworkMonitor? _monitor;

    internal void Follow(IPAddress peer)
    {
        Dispose();
        _monitor = LiveNetworkMonitor.Start(peer, read);
    }

    internal SessionBar Bind(SessionBar bar) => _monitor is null
        ? bar
        : bar with { LiveNetwork = _monitor.Current };

    public void Dispose()
    {
        _monitor?.Dispose();
        _monitor = null;
    }
}
