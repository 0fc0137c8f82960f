/*
 * Fetches the devices list again: the account's devices and the catalogue of PCs added by number,
 * one fetch at a time. A fetch that arrives after Dispose is dropped by Apply; a failure keeps
 * the last list and says why above it, unless it is the sign-in running out, which signs out.
 * Devices and Added hand the last answer to a screen that builds its rows itself.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Shell;

internal sealed partial class DevicesShell
{
    /// <summary>The account's devices as the last answer listed them; null until the first one.</summary>
    public IReadOnlyList<DeviceInfo>? Devices
    {
        get
        {
            lock (_gate) return _devices;
        }
    }

    /// <summary>The PCs added by number as the last answer kept them.</summary>
    public IReadOnlyList<AddedPcInfo> Added
    {
        get
        {
            lock (_gate) return _added;
        }
    }

    /// <summary>
    /// Asks the server for the list now and shows its answer; a second call while one is under
    /// way returns at once.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // One fetch at a time: a timer tick that meets a slow fetch leaves it to finish.
        if (IsDisposed || Interlocked.Exchange(ref _refreshing, 1) != 0)
        {
            return;
        }

        try
        {
            IReadOnlyList<DeviceInfo> devices = await _account.Api.GetDevicesAsync(cancellationToken).ConfigureAwait(false);
            IReadOnlyList<AddedPcInfo> added = await ReadAddedPcsAsync(cancellationToken).ConfigureAwait(false);
            // An empty answer is said above the list; a list with rows needs no words.
            Apply(devices, added, devices.Count == 0 && added.Count == 0 ? ListTexts.EmptyDeviceList : null);
        }
        catch (Exception exception) when (exception is GalneviaApiException or SignedOutException or TokenRefreshException or ObjectDisposedException or OperationCanceledException or HttpRequestException)
        {
            if (Ended(exception) is not null)
            {
                return;
            }

            // The last list stays on the screen, with the words of what went wrong over it.
            IReadOnlyList<DeviceInfo> known;
            IReadOnlyList<AddedPcInfo> kept;
            lock (_gate)
            {
                known = _devices ?? [];
                kept = _added;
            }

            Apply(known, kept, SessionTexts.ConnectFailure(exception));
        }
        finally
        {
            Volatile.Write(ref _refreshing, 0);
        }
    }
}
