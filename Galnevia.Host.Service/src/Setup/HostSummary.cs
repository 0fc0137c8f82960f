/*
 * Summary of host setup in which only Phase is required. Every other value defaults to null, so a
 * summary can be built when just the phase is known, with details filled in as they become
 * available.
 */
namespace Galnevia.Host.Service.Setup;

public sealed record HostSummary(HostSetupPhase Phase, string? Version = null, string? InstallPath = null, string? ExecutableSha256 = null, string? DeviceId = null, string? DeviceName = null, string? ServerUrl = null, string? InterruptedStep = null, DateTimeOffset? BootTimeWhenRebootWasRequested = null)
{
    public HostSetupPhase Phase { get; init; } = Phase;
    public string? Version { get; init; } = Version;
    public string? InstallPath { get; init; } = InstallPath;
    /// <summary>
    /// Kept exactly as given. This record computes no hash and checks no format.
    /// </summary>
    public string? ExecutableSha256 { get; init; } = ExecutableSha256;
    public string? DeviceId { get; init; } = DeviceId;
    public string? DeviceName { get; init; } = DeviceName;
    public string? ServerUrl { get; init; } = ServerUrl;
    public string? InterruptedStep { get; init; } = InterruptedStep;
    /// <summary>
    /// Stays null unless the creator passes a boot time with the summary.
    /// </summary>
    public DateTimeOffset? BootTimeWhenRebootWasRequested { get; init; } = BootTimeWhenRebootWasRequested;
}
