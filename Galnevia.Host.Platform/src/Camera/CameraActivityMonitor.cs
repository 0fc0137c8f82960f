/*
 * Listens to Windows' own account of which processes use which camera: a sensor activity monitor
 * whose reports are copied out of COM into plain records and handed to the caller, one list per
 * report. TryStart answers with the listener or with why it would not start; disposing it stops
 * the monitor.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Host.Platform.Camera;

/// <summary>One process's use of a camera, as Windows reports it.</summary>
public readonly record struct CameraActivityProcess(uint ProcessId, bool Streaming);

/// <summary>One camera interface and the processes that have it open.</summary>
public sealed record CameraActivityDevice(string SymbolicLink, string FriendlyName, IReadOnlyList<CameraActivityProcess> Processes);

/// <summary>The sensor activity monitor of Media Foundation.</summary>
internal sealed class CameraActivityMonitor : IMFSensorActivitiesReportCallback, IDisposable
{
    private const int LinkCapacity = 1024;

    private readonly Action<IReadOnlyList<CameraActivityDevice>> _onReport;
    private IMFSensorActivityMonitor? _monitor;
    private int _disposed;

    private CameraActivityMonitor(Action<IReadOnlyList<CameraActivityDevice>> onReport) => _onReport = onReport;

    /// <summary>Whether this Windows has the monitor at all.</summary>
    public static bool IsAvailable()
        => NativeLibrary.TryLoad(MediaFoundationNative.MfSensorGroup, out var library)
           && NativeLibrary.TryGetExport(library, nameof(MediaFoundationNative.MFCreateSensorActivityMonitor), out _);

    /// <summary>Starts listening; null with the HRESULT and a sentence when it would not start.</summary>
    public static IDisposable? TryStart(Action<IReadOnlyList<CameraActivityDevice>> onReport, out int hresult, out string? detail)
    {
        ArgumentNullException.ThrowIfNull(onReport);
        var listener = new CameraActivityMonitor(onReport);
        try
        {
            hresult = MediaFoundationNative.MFCreateSensorActivityMonitor(listener, out var monitor);
            if (hresult < 0)
            {
                detail = "MFCreateSensorActivityMonitor: " + VirtualCameraOutcomes.Describe(hresult);
                return null;
            }

            hresult = monitor.Start();
            if (hresult < 0)
            {
                detail = "starting the sensor activity monitor: " + VirtualCameraOutcomes.Describe(hresult);
                Marshal.ReleaseComObject(monitor);
                return null;
            }

            listener._monitor = monitor;
            detail = null;
            return listener;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            hresult = VirtualCameraOutcomes.FromWin32(127);
            detail = "the sensor activity monitor is not on this Windows: " + e.Message;
            return null;
        }
    }

    /// <summary>Copies the report out and hands it on; nothing may throw back into Windows.</summary>
    int IMFSensorActivitiesReportCallback.OnActivitiesReport(IMFSensorActivitiesReport report)
    {
        try
        {
            if (Volatile.Read(ref _disposed) == 0)
            {
                _onReport(Read(report));
            }
        }
        catch (Exception)
        {
            // A report that cannot be read is dropped; the next one says the same again.
        }
        return 0;
    }

    private static unsafe IReadOnlyList<CameraActivityDevice> Read(IMFSensorActivitiesReport report)
    {
        var devices = new List<CameraActivityDevice>();
        if (report.GetCount(out var count) < 0)
        {
            return devices;
        }

        var text = stackalloc char[LinkCapacity];
        for (uint i = 0; i < count; i++)
        {
            if (report.GetActivityReport(i, out var device) < 0)
            {
                continue;
            }

            var link = device.GetSymbolicLink(text, LinkCapacity, out var written) >= 0 ? Text(text, written) : string.Empty;
            var name = device.GetFriendlyName(text, LinkCapacity, out written) >= 0 ? Text(text, written) : string.Empty;
            var processes = new List<CameraActivityProcess>();
            if (device.GetProcessCount(out var processCount) >= 0)
            {
                for (uint p = 0; p < processCount; p++)
                {
                    if (device.GetProcessActivity(p, out var activity) >= 0
                        && activity.GetProcessId(out var processId) >= 0)
                    {
                        processes.Add(new CameraActivityProcess(
                            processId,
                            activity.GetStreamingState(out var streaming) >= 0 && streaming != 0));
                    }
                }
            }
            devices.Add(new CameraActivityDevice(link, name, processes));
        }
        return devices;
    }

    /// <summary>The written count includes the terminating null when Windows counts it.</summary>
    private static unsafe string Text(char* text, uint written)
    {
        var length = (int)Math.Min(written, LinkCapacity);
        return new string(text, 0, length).TrimEnd('\0');
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        var monitor = Interlocked.Exchange(ref _monitor, null);
        if (monitor is not null)
        {
            monitor.Stop();
            Marshal.ReleaseComObject(monitor);
        }
    }
}
