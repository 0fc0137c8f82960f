using System.Net;
using Galnevia.Protocol.Signaling;

namespace Galnevia.Host.Runtime;

/// <summary>
/// A session offer together with the UDP endpoint it applies to.
/// </summary>
public sealed record HostSessionOffer(SessionOfferSignal Signal, IPEndPoint UdpEndPoint);
