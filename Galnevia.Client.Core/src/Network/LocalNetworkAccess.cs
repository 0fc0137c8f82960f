/*
 * Asks the system for access to the local network the way a program first uses it: one empty
 * datagram to the broadcast address of each IPv4 network this machine is on, worked out from its
 * own addresses and masks. A system that guards the local network asks its person then, and a
 * refusal comes back as a send the system does not allow.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Galnevia.Client.Core.Network;

/// <summary>What the system answered when the local network was first used.</summary>
public enum LocalNetworkAccessResult
{
    /// <summary>A datagram reached the local network.</summary>
    Allowed,

    /// <summary>The system did not let it out.</summary>
    Refused,

    /// <summary>This machine is on no local IPv4 network now.</summary>
    NoNetwork
}

/// <summary>Asks for access to the local network.</summary>
public static class LocalNetworkAccess
{
    /// <summary>The discard port, which nothing on the network answers on.</summary>
    private const int DiscardPort = 9;

    /// <summary>Uses the local network once and says what the system answered.</summary>
    public static async Task<LocalNetworkAccessResult> PromptAsync(CancellationToken cancellationToken)
    {
        var broadcasts = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                              && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.IPv4Mask is not null)
            .Select(unicast => Broadcast(unicast.Address, unicast.IPv4Mask))
            .Distinct()
            .ToArray();
        if (broadcasts.Length == 0)
        {
            return LocalNetworkAccessResult.NoNetwork;
        }

        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
        var refused = false;
        foreach (var broadcast in broadcasts)
        {
            try
            {
                await socket.SendToAsync(ReadOnlyMemory<byte>.Empty, SocketFlags.None,
                    new IPEndPoint(broadcast, DiscardPort), cancellationToken).ConfigureAwait(false);
                return LocalNetworkAccessResult.Allowed;
            }
            catch (SocketException error) when (error.SocketErrorCode is SocketError.AccessDenied or SocketError.HostUnreachable)
            {
                refused = true;
            }
            catch (SocketException)
            {
                // This network could not be reached; the next one is tried.
            }
        }

        return refused ? LocalNetworkAccessResult.Refused : LocalNetworkAccessResult.NoNetwork;
    }

    /// <summary>The broadcast address of the network an address is on: its host bits all set.</summary>
    private static IPAddress Broadcast(IPAddress address, IPAddress mask)
    {
        var bytes = address.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] |= (byte)~maskBytes[i];
        }

        return new IPAddress(bytes);
    }
}
