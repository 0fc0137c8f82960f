/*
 * Immutable launch description in which only the executable path must be given; arguments default
 * to empty, KillOnTimeout defaults to true, and everything else starts unset or false.
 */
namespace Galnevia.Host.Platform.Processes;

public sealed record LaunchRequest
{
    public required string ExecutablePath { get; init; }
    public IReadOnlyList<string> Arguments { get; init; } = [];
    public string? WorkingDirectory { get; init; }
    public string? StdOutPath { get; init; }
    public string? StdErrPath { get; init; }
    public bool HighIntegrity { get; init; }
    public TimeSpan? WaitTimeout { get; init; }
    public bool KillOnTimeout { get; init; } = true;
}
