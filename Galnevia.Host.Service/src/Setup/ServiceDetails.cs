/*
 * Holds the installed service's run state. The executable path and process id stay null unless the
 * creator supplies them.
 */
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// Details of the installed service.
/// </summary>
public sealed record ServiceDetails(ServiceRunState State, string? ExecutablePath = null, int? ProcessId = null)
{
    public ServiceRunState State { get; init; } = State;

    public string? ExecutablePath { get; init; } = ExecutablePath;

    public int? ProcessId { get; init; } = ProcessId;
}
