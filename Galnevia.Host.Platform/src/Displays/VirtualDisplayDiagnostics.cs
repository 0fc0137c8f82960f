/*
 * Immutable snapshot of the display driver's health: availability, device path and protocol
 * version, watchdog settings, keepalive counts and failures, monitor count, and a problem text.
 */
using Galnevia.Protocol;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace Galnevia.Host.Platform.Displays;

[SupportedOSPlatform("windows")]
public sealed record VirtualDisplayDiagnostics(
    string Driver,
    bool Available,
    string DevicePath,
    string ProtocolVersion,
    int WatchdogTimeoutSeconds,
    int WatchdogCountdownSeconds,
    long KeepalivesSent,
    long KeepaliveFailures,
    int LastKeepaliveError,
    double LongestKeepaliveGapMs,
    int MonitorCount,
    string Problem);
