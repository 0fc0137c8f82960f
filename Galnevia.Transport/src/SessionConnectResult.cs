using System.Net;

namespace Galnevia.Transport;

/// <summary>The outcome of a successful connect. Failures are reported by
/// <see cref="SessionConnectException"/> with a machine-readable
/// <see cref="SessionConnectError"/> instead.</summary>
public readonly record struct SessionConnectResult(ConnectionPath Path, IPEndPoint RemoteEndPoint);
