/*
 * Samples the route and the Wi-Fi signal towards a peer by passing Route and Signal to
 * LiveNetworkSample.Read. Each signal reading opens its own short-lived WLAN handle, queries the
 * realtime quality, and checks the returned buffer before the quality becomes dBm. Signal and
 * Quality take their inputs as parameters rather than calling the API themselves.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Galnevia.Client.Sessions;

/// <summary>
/// Reads the connection of a session while it is in use: which adapter Windows routes towards the
/// machine, out of <c>GetBestInterface</c>, and the signal of that adapter where it is Wi-Fi, out of the
/// realtime link quality of the WLAN service. It only ever reads.
/// </summary>
internal static partial class WindowsLiveNetwork
{
    /// <summary>The WLAN interface opcode of the realtime connection quality.</summary>
    internal const int RealtimeQuality = 19;

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanOpenHandle(uint version, nint reserved, out uint negotiated, out nint client);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanQueryInterface(nint client, in Guid adapter, int opcode, nint reserved, out uint size, out nint data, nint type);

    [LibraryImport("iphlpapi.dll")]
    private static partial uint GetBestInterface(uint destination, out int index);

    [LibraryImport("wlanapi.dll")]
    private static partial void WlanFreeMemory(nint data);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanCloseHandle(nint client, nint reserved);

    /// <summary>The state of the connection that is in use towards the machine, one sample.</summary>
    internal static LiveNetworkSample Read(IPAddress peer)
    {
        return LiveNetworkSample.Read(peer, Route, link => Signal(link, Query));
    }

    /// <summary>
    /// Which adapter Windows sends towards the machine, asked of <c>GetBestInterface</c> for the peer
    /// itself. Zero is no answer.
    /// </summary>
    private static int Route(IPAddress peer)
    {
        // The address bytes are read as they lie in memory, so on a little-endian machine the
        // value keeps network byte order. A nonzero status becomes 0.
        return GetBestInterface(BitConverter.ToUInt32(peer.GetAddressBytes()), out var index) == 0 ? index : 0;
    }

    /// <summary>
    /// The signal of a Wi-Fi link in dBm, estimated from its link quality (1 to 100) as
    /// <c>quality / 2 − 100</c>. Null for any link that is not 802.11, has no adapter id, or gives no
    /// quality in that range.
    /// </summary>
    internal static double? Signal(LocalLink link, Func<Guid, int?> query)
    {
        if (link.Kind != NetworkInterfaceType.Wireless80211 || !Guid.TryParse(link.Id, out var adapter) || adapter == Guid.Empty)
        {
            return null;
        }
        var quality = query(adapter);
        // This reads as "not above zero, or above 100", so null, zero, negatives and anything over
        // 100 all return null.
        if (quality is not > 0 or > 100)
        {
            return null;
        }
        // For example, a quality of 60 gives 30 - 100 = -70 dBm; the range runs from -99.5 at 1 to
        // -50 at 100.
        return quality / 2.0 - 100;
    }

    /// <summary>
    /// The link quality of the given adapter, asked on a handle of its own that is closed again whatever
    /// the result. Null where the WLAN service gives no answer.
    /// </summary>
    private static int? Query(Guid adapter)
    {
        if (WlanOpenHandle(2, 0, out _, out var client) != 0)
        {
            return null;
        }
        try
        {
            // A failed query or a null buffer returns at once, and the outer finally still closes
            // the handle.
            if (WlanQueryInterface(client, in adapter, RealtimeQuality, 0, out var size, out var data, 0) != 0 || data == 0)
            {
                return null;
            }
            try
            {
                return Quality(data, size);
            }
            finally
            {
                WlanFreeMemory(data);
            }
        }
        finally
        {
            WlanCloseHandle(client, 0);
        }
    }

    /// <summary>
    /// A realtime reading out of the system's buffer, with nothing assumed that it has not shown: at
    /// least the fields and a count that fits their array. The link quality is read at offset 4.
    /// </summary>
    internal static int? Quality(nint data, uint size)
    {
        // Fewer than 24 bytes cannot hold the fields up to and including the count at offset 20.
        if (data == 0 || size < 24)
        {
            return null;
        }
        var entries = Marshal.ReadInt32(data, 20);
        // The count must be at least one and must fit the rest of the buffer at 272 bytes per
        // entry. For example, a size of 296 allows (296 - 24) / 272 = 1 entry, so a count of 2
        // returns null.
        if (entries <= 0 || entries > (size - 24) / 272u)
        {
            return null;
        }
        return Marshal.ReadInt32(data, 4);
    }
}
