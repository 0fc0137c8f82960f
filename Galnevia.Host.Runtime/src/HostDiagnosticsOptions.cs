namespace Galnevia.Host.Runtime;

/// <summary>
/// The host's diagnostics settings. Diagnostics are enabled by default.
/// </summary>
public sealed record HostDiagnosticsOptions
{
    /// <summary>
    /// Whether a client may reach the remote agent's diagnostics.
    /// </summary>
    public bool Enabled { get; init; } = true;
}
