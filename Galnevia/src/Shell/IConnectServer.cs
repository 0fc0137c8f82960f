/*
 * What the connect flow reads from and asks of the server: the account's device list, the
 * latest build of an update channel, and a host's update on request. AccountConnectServer is the
 * program's one, over a signed-in account.
 */
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Shell;

/// <summary>The server as the connect flow uses it.</summary>
internal interface IConnectServer
{
    /// <summary>The account's devices as the server lists them now.</summary>
    Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken);

    /// <summary>The latest build published on an update channel.</summary>
    Task<UpdateInfo> GetLatestAsync(string channel, CancellationToken cancellationToken);

    /// <summary>Asks a host to fetch and install its update.</summary>
    Task RequestHostUpdateAsync(string deviceId, CancellationToken cancellationToken);
}
