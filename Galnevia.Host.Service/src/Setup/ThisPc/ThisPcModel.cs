/*
 * Two immutable records: ThisPcFacts collects inputs through init-only properties, and
 * ThisPcAssessment carries the verdict; neither type computes anything itself.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Rest;
using Galnevia.Updates;

namespace Galnevia.Host.Service.Setup.ThisPc;

/// <summary>
/// Service, Display, Now and BootTime are required, so an initializer that omits any of them does
/// not compile; Summary, Live, NewerBuild and ServiceStartedAt stay null when unset.
/// </summary>
public sealed record ThisPcFacts
{
    public required ServiceDetails Service { get; init; }

    public HostSummary? Summary { get; init; }

    public HostLiveStatus? Live { get; init; }

    public required DisplayDeviceStatus Display { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so it can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<DeviceInfo> Devices { get; init; } = [];

    public string ServerUrl { get; init; } = "";

    public string RunningVersion { get; init; } = "";

    public string RunningSha256 { get; init; } = "";

    public bool RunningIsInstalled { get; init; }

    public bool ClientOnly { get; init; }

    /// <summary>
    /// Unlike the other flags this defaults to true, so facts built without setting it count the OS
    /// as supported.
    /// </summary>
    public bool OsSupported { get; init; } = true;

    public bool SetupRunning { get; init; }

    public bool SetupRemoving { get; init; }

    public bool SetupElsewhere { get; init; }

    public bool RemovalPending { get; init; }

    public string? NewerBuild { get; init; }

    public bool ServerTooOld { get; init; }

    public DateTimeOffset? ServiceStartedAt { get; init; }

    public required DateTimeOffset Now { get; init; }

    public required DateTimeOffset BootTime { get; init; }
}

/// <summary>
/// OfflineReason may be omitted and is then null.
/// </summary>
public sealed record ThisPcAssessment(ThisPcState State, ThisPcAction Action, ThisPcKind Kind, ThisPcOfflineReason? OfflineReason = null);
