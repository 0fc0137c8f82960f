/*
 * Defines the records and reader contract that setup uses to read a host install and report on it.
 * A reader returns a summary and a live health record, each null when absent; its removal-pending
 * check defaults to false, so implementations need not override it. Checklist lines pair a step
 * with its state and an optional server finding, command results carry an exit code with optional
 * device identifiers, and the launch request carries what the setup screen gathered.
 */
using System;

namespace Galnevia.Host.Service.Setup;

/// <summary>
/// The service's process and health record as setup reads it.
/// </summary>
public sealed record HostLiveStatus(
    string Phase,
    int? StreamerProcessId,
    string? ReportedState,
    DateTimeOffset? LastHeartbeatUtc,
    string? LastExit,
    int Restarts,
    DateTimeOffset WrittenUtc);

/// <summary>
/// What setup needs to read of a host install, and nothing else.
/// </summary>
public interface IHostSummaryReader
{
    // An implementation that cannot tell reports false.
    bool IsRemovalPending() => false;

    /// <summary>The host's summary, or null when there is none.</summary>
    HostSummary? ReadSummary();

    /// <summary>The service's process and health record, or null when it has not reported yet.</summary>
    HostLiveStatus? ReadLive();
}

/// <summary>
/// One line on the checklist. <see cref="Detail"/> carries the server's
/// finding when there is one worth putting in front of the user.
/// </summary>
public sealed record SetupProgress(
    SetupStep Step,
    SetupStepState State,
    string? Detail = null);

/// <summary>What one command did, for the screen to say plainly and for tests to assert on.</summary>
public sealed record SetupResult(
    SetupExit Exit,
    string? Detail = null,
    string? DeviceId = null,
    string? ReplacedDeviceId = null)
{
    /// <summary>
    /// A reboot-required exit still counts as success, so a caller that must prompt for a restart
    /// has to look at Exit as well; every other exit value counts as failure.
    /// </summary>
    public bool Succeeded => Exit is SetupExit.Completed or SetupExit.RebootRequired;
}

/// <summary>
/// Everything the setup screen gathered, in the shape the command takes it.
/// </summary>
public sealed record SetupLaunchRequest(
    string ServerUrl,
    string DeviceName,
    bool Remove = false,
    bool EnrollAgain = false);
