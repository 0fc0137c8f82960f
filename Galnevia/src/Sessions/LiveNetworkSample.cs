/*
 * Turns one look at the local interfaces into a verdict about one IPv4 peer. It reports
 * Disconnected when every link is down and the system reports no network. It reports WeakWifi,
 * with the adapter Id, when the single interface routing to the peer is an up Ethernet or Wi-Fi
 * link with a weak signal, and the default sample otherwise. The short Read supplies the live
 * interface list and the availability check; route and wifi always come from the caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;

namespace Galnevia.Client.Sessions;

/// <summary>One reading of the live interface a session runs over.</summary>
/// <remarks>
/// Only the interface that routes to the peer is judged, so a cached route to a link that
/// died cannot hide it: the route is asked again before a weak signal is reported.
/// </remarks>
internal readonly record struct LiveNetworkSample(LiveNetworkIssue Issue, string? Adapter = null)
{
    internal static LiveNetworkSample Read(
        IPAddress peer,
        Func<IPAddress, int> route,
        Func<LocalLink, double?> wifi)
        => Read(peer, route, wifi, Interfaces, NetworkInterface.GetIsNetworkAvailable);

    /// <remarks>The readers are seams: the interface query also walks loopback and every VM bridge,
    /// so a test has to be able to hand back a controlled set without changing the live one.</remarks>
    internal static LiveNetworkSample Read(
        IPAddress peer,
        Func<IPAddress, int> route,
        Func<LocalLink, double?> wifi,
        Func<LocalLink[]> interfaces,
        Func<bool> available)
    {
        // Only unicast IPv4 peers off this machine are judged.
        if (peer.AddressFamily != global::System.Net.Sockets.AddressFamily.InterNetwork
            || IPAddress.IsLoopback(peer))
        {
            return default;
        }
        var raw = peer.GetAddressBytes()[0];
        if (raw >= 224 || raw == 0)
        {
            return default;
        }

        var links = interfaces();
        // An empty list skips the disconnect check; a list whose down links are all tunnels or
        // virtual links, or a system still reporting a network, falls through to the route lookup.
        if (links.Length is not 0 && links.All(l => l.Status is OperationalStatus.Down or OperationalStatus.NotPresent))
        {
            if (links.Any(l => l.Kind is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
                && !available())
            {
                // Every link is down and the system reports no network at all.
                return new LiveNetworkSample(LiveNetworkIssue.Disconnected);
            }
        }

        var index = route(peer);
        if (index <= 0)
        {
            // No route is transient (an unreachable peer).
            return default;
        }

        // Interfaces that are down or lack IPv4 carry index 0, so they never match the positive
        // route index.
        var interfaceInUse = links.Where(l => l.Index == index).ToArray();
        LocalLink link;
        if (interfaceInUse is not [var only])
        {
            // Ambiguity is not evidence; only the egress link itself is judged.
            return default;
        }
        link = only;
        // The Id becomes Adapter, which the monitor requires of a weak-Wi-Fi verdict.
        if (link.Status is not OperationalStatus.Up || string.IsNullOrWhiteSpace(link.Id))
        {
            return default;
        }
        if (link.Kind is not (NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211))
        {
            // Tunnels and bridges fail without a trace this sample could show.
            return default;
        }

        // Only a signal between -100 dBm and -75 dBm counts as weak Wi-Fi.
        if (wifi(link) is not { } rssi || rssi is not (>= -100 and <= -75))
        {
            // A null reading, -60 or -110 ends here; -80 passes.
            return default;
        }

        // An association read from a link that lost a route race is not evidence about this path.
        if (route(peer) != index)
        {
            // Example: route returns 7, the signal is read from interface 7, then route returns 9;
            // the reading is dropped.
            return default;
        }

        return new LiveNetworkSample(LiveNetworkIssue.WeakWifi, link.Id);
    }

    [ExcludeFromCodeCoverage]
    private static LocalLink[] Interfaces() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType is not NetworkInterfaceType.Loopback)
        .Select(n => new LocalLink(
            n.OperationalStatus is OperationalStatus.Up
                    && n.Supports(NetworkInterfaceComponent.IPv4)
                ? n.GetIPProperties().GetIPv4Properties()?.Index ?? 0
                : 0,
            n.Id,
            n.Name,
            n.NetworkInterfaceType,
            n.OperationalStatus))
        .ToArray();
}
