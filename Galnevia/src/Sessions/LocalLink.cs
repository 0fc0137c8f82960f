using System.Net.NetworkInformation;

namespace Galnevia.Client.Sessions;

/// <summary>One local interface <c>LiveNetworkSample.Read</c> considers, reduced to the slice it
/// needs.</summary>
/// <remarks>
/// Seam for the interface enumeration: the .NET query is a machine global and cannot be made to
/// return a controlled set; everything downstream of it stays live.
/// </remarks>
internal readonly record struct LocalLink(
    int Index,
    string Id,
    string Name,
    NetworkInterfaceType Kind,
    OperationalStatus Status);
