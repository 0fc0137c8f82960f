/*
 * Turns background scanning off and media streaming mode on for every connected Wi-Fi interface
 * through the Native WiFi API, and undoes both on Dispose. Quiet opens one WLAN handle, walks the
 * interfaces from ConnectedInterfaces, and hands the handle and the interfaces it changed to a new
 * instance, which then owns the handle. Quiet returns null, with the handle already closed, when
 * nothing was changed, so there is only something to dispose where there is something to undo.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client.Sessions;

/// <summary>
/// Keeps the Wi-Fi radios from looking around while a session is up: for every connected interface the
/// background scans go off and the media streaming mode goes on, and both are set back once the session
/// is over, only for the interfaces where they were set. Where Windows has no WLAN API or the service
/// does not answer, nothing is done.
/// </summary>
internal sealed partial class WifiForSession : IDisposable
{
    /// <summary>The client version asked of the Native WiFi API.</summary>
    private const uint ClientVersion = 2;

    /// <summary>wlan_intf_opcode_background_scan_enabled, a BOOL.</summary>
    private const int BackgroundScanEnabled = 2;

    /// <summary>wlan_intf_opcode_media_streaming_mode, a BOOL.</summary>
    private const int MediaStreamingMode = 3;

    /// <summary>wlan_interface_state_connected, the last field of a <c>WLAN_INTERFACE_INFO</c>.</summary>
    private const int Connected = 1;

    /// <summary>A <c>WLAN_INTERFACE_INFO</c>: a 16-byte guid, a 256-char description, the state.</summary>
    private const int InfoSize = 16 + 512 + 4;

    /// <summary>The count and the index of a list of interfaces, ahead of its entries.</summary>
    private const int ListHeaderSize = 4 + 4;

    /// <summary>
    /// Opened in Quiet and owned by this instance from then on; only Dispose closes it.
    /// </summary>
    private readonly IntPtr _handle;
    /// <summary>
    /// Holds only the interfaces where at least one of the two settings was accepted, and Dispose
    /// goes through exactly these.
    /// </summary>
    private readonly List<(Guid Id, string Name)> _quieted;
    private readonly ILogger _log;
    /// <summary>
    /// Zero until the first Dispose and one after it, so the restore and the close run at most
    /// once, even when Dispose is called twice or from two threads.
    /// </summary>
    private int _disposed;

    /// <param name="quieted">Every Wi-Fi interface with its own description, which is what the lines say.</param>
    private WifiForSession(IntPtr handle, List<(Guid, string)> quieted, ILogger log)
    {
        _handle = handle;
        _quieted = quieted;
        _log = log;
    }

    /// <summary>
    /// Asks the WLAN service to keep the connected radios still, or nothing at all where there is no WLAN
    /// to ask. Every connected interface is asked, not only the one the session uses. An interface is kept
    /// for setting back where at least one of the two asks was taken. The handle is closed at once where
    /// nothing was quieted.
    /// </summary>
    public static WifiForSession? Quiet(ILogger log)
    {
        IntPtr handle;
        try
        {
            // A nonzero status is an error code from the service; no handle is kept then, so there
            // is nothing to close.
            var status = WlanOpenHandle(ClientVersion, 0, out _, out handle);
            if (status != 0)
            {
                log.LogInformation("Wi-Fi: the WLAN service could not be asked (error {Error}); nothing to keep still", status);
                return null;
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing library or entry point counts as no WLAN; any other exception leaves
            // Quiet.
            log.LogInformation("Wi-Fi: this Windows has no WLAN API; nothing to keep still");
            return null;
        }
        var quieted = new List<(Guid, string)>();
        try
        {
            foreach (var (id, name) in ConnectedInterfaces(handle))
            {
                // These are copied into locals because in parameters need variables; off is the 0
                // for the scan BOOL and media is the 1 for the streaming BOOL.
                var interfaceId = id;
                var off = 0;
                var media = 1;
                var scanResult = WlanSetInterface(handle, in interfaceId, BackgroundScanEnabled, sizeof(int), in off, 0);
                var mediaResult = WlanSetInterface(handle, in interfaceId, MediaStreamingMode, sizeof(int), in media, 0);
                // One success (status 0) is enough to keep the interface: a refused scan setting
                // with an accepted streaming mode still counts.
                if (scanResult == 0 || mediaResult == 0)
                {
                    quieted.Add((id, name));
                }
                log.LogInformation("Wi-Fi '{Name}' for the session: background scans {Scan}, the streaming mode {Streaming}",
                    name, scanResult == 0 ? "off" : $"left as they are (error {scanResult})", mediaResult == 0 ? "on" : $"left as it is (error {mediaResult})");
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A failure part way through keeps the interfaces already changed in quieted, so they
            // are still handed over and set back later.
            log.LogInformation("Wi-Fi: the interfaces could not be asked: {Message}", e.Message);
        }
        if (quieted.Count == 0)
        {
            WlanCloseHandle(handle, 0);
            return null;
        }
        return new WifiForSession(handle, quieted, log);
    }

    /// <summary>
    /// Sets the interfaces back, in the order they were set: first the background scans allowed again,
    /// then the streaming mode off; the handle is closed in any case.
    /// </summary>
    public void Dispose()
    {
        // Exchange returns the old flag, so only the first caller goes on.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        try
        {
            foreach (var (id, name) in _quieted)
            {
                var interfaceId = id;
                var on = 1;
                var normal = 0;
                // Scans on (1) and streaming off (0) are both sent to every kept interface,
                // whichever of the two Quiet got through; the results are not checked.
                WlanSetInterface(_handle, in interfaceId, BackgroundScanEnabled, sizeof(int), in on, 0);
                WlanSetInterface(_handle, in interfaceId, MediaStreamingMode, sizeof(int), in normal, 0);
                _log.LogInformation("Wi-Fi '{Name}' after the session: background scans and the streaming mode as Windows has them", name);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A throw stops the loop, which leaves the later interfaces as they are, but the
            // finally still closes the handle.
            _log.LogInformation("Wi-Fi: the votes could not be taken back one by one: {Message}", e.Message);
        }
        finally
        {
            WlanCloseHandle(_handle, 0);
        }
    }

    /// <summary>The connected interfaces of the WLAN service, with the names they have in Windows.</summary>
    private static List<(Guid, string)> ConnectedInterfaces(IntPtr handle)
    {
        var result = new List<(Guid, string)>();
        // A nonzero status or a null list gives an empty result, and then there is no buffer to
        // free.
        if (WlanEnumInterfaces(handle, 0, out var list) != 0 || list == 0)
        {
            return result;
        }
        try
        {
            // Two 4-byte header fields come before the entries, and each entry is InfoSize bytes
            // long. For example, entry i = 2 starts at list + 8 + 2 * 532 = list + 1072.
            var count = Marshal.ReadInt32(list);
            for (var i = 0; i < count; i++)
            {
                var info = list + ListHeaderSize + i * InfoSize;
                // The state comes after the 16-byte guid and the 512-byte description, at offset
                // 528 of each entry.
                if (Marshal.ReadInt32(info, 16 + 512) != Connected)
                {
                    continue;
                }
                var id = Marshal.PtrToStructure<Guid>(info);
                var description = Marshal.PtrToStringUni(info + 16) ?? string.Empty;
                result.Add((id, description.Trim()));
            }
        }
        finally
        {
            // The buffer is handed back to the WLAN service even when reading an entry throws.
            WlanFreeMemory(list);
        }
        return result;
    }

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiatedVersion, out nint handle);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanCloseHandle(nint handle, nint reserved);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanEnumInterfaces(nint handle, nint reserved, out nint interfaceList);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanSetInterface(nint handle, in Guid interfaceGuid, int opCode, uint dataSize, in int data, nint reserved);

    [LibraryImport("wlanapi.dll")]
    private static partial void WlanFreeMemory(nint memory);
}
