/*
 * Immutable description of one virtual monitor: resolution, refresh rate, hosting adapter and
 * target, device path, and whether it was created.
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
public sealed record VirtualMonitor(
    int Id,
    int Width,
    int Height,
    int RefreshHz,
    long AdapterLuid,
    uint TargetId,
    string MonitorDevicePath,
    bool Created);
