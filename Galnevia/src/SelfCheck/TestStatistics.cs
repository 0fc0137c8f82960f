/*
 * Builds session statistics from a connection path, an optional round-trip time and stream
 * statistics, with the other values set to zero, default socket statistics and no device
 * statistics.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Core.Devices;
using Galnevia.Transport;

namespace Galnevia.Client.SelfCheck;

internal static class TestStatistics
{
    public static RemoteSessionStatistics Create(
        ConnectionPath path,
        double? roundTripMilliseconds,
        params RemoteStreamStatistics[] streams)
    {
        return new RemoteSessionStatistics(
            path,
            roundTripMilliseconds,
            0d,
            streams,
            0L,
            0L,
            0L,
            default(SessionSocketStatistics),
            null);
    }
}
