/*
 * Contract for controlling a virtual display driver, plus the exception raised when the driver
 * fails. Callers check availability, apply a requested monitor layout, remove all monitors and
 * read diagnostics. Render-adapter selection has a default body that always returns false with a
 * fixed error code, so implementations may omit it.
 */
using Galnevia.Protocol;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// Abstraction over platform-specific virtual display driver.
/// </summary>
public interface IVirtualDisplayController : IDisposable
{
    string DriverName { get; }
    bool IsAvailable { get; }
    IReadOnlyList<VirtualMonitor> Monitors { get; }
    IReadOnlyList<VirtualMonitor> ApplyLayout(IReadOnlyList<VirtualMonitorRequest> layout);
    int RemoveAll();
    VirtualDisplayDiagnostics GetDiagnostics();

    /// <summary>
    /// Name the adapter the host is rendering on, so the driver can place any new
    /// monitor on that adapter.
    ///
    /// Optional -- older drivers do not offer it.
    /// </summary>
    bool TrySetRenderAdapter(long adapterLuid, out int error) { error = 50; return false; }
}

[SupportedOSPlatform("windows")]

public sealed class VirtualDisplayException : Exception
{
    /// <summary>
    /// The native error defaults to zero when no driver code is supplied.
    /// </summary>
    public VirtualDisplayException(string message, int nativeError = 0) : base(message)
    {
        NativeError = nativeError;
    }

    public int NativeError { get; }
}
