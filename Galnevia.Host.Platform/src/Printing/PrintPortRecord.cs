using System.Diagnostics.CodeAnalysis;
using System.Management;

namespace Galnevia.Host.Platform.Printing;

/// <summary>An authorized WMI TCP/IP port record.</summary>
/// <param name="Name">The port name.</param>
/// <param name="PortMonitor">The configured port monitor name, where present.</param>
/// <param name="Properties">The hydrated properties Galnevia creates and understands.</param>
public sealed record PrintPortRecord(
    string Name,
    string PortMonitor,
    IReadOnlyDictionary<string, string?> Properties)
{
    /// <summary>Printing-infrastructure ownership detail, never user content.</summary>
    internal string? SystemKey { get; init; }
}
