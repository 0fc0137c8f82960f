using System.Net;

namespace Galnevia.Ipp;

/// <summary>
/// Options for <see cref="IppPrinterServer"/>.
/// </summary>
public sealed class IppServerOptions
{
    /// <summary>TCP listen port.</summary>
    public int Port { get; init; }

    /// <summary>Directory for spooled document files.</summary>
    public required string SpoolDirectory { get; init; }

    /// <summary>
    /// Optional accept-time peer filter.
    /// </summary>
    public Func<IPEndPoint, bool>? AcceptPeer { get; init; }

    /// <summary>
    /// Optional clock used by the server.
    /// </summary>
    public TimeProvider? TimeProvider { get; init; }

    /// <summary>Resource and deadline limits; all defaults documented on
    /// <see cref="IppServerLimits"/>.</summary>
    public IppServerLimits Limits { get; init; } = new();
}
