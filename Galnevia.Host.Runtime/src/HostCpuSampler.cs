/*
 * Measures how busy the machine and this process were between two reads. The machine's times come
 * from GetSystemTimes on Windows and /proc/stat on Linux; the process's from its total processor
 * time. The first read, and a read on a platform without either source, gives a sample that is
 * not available.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Galnevia.Host.Runtime;

/// <summary>
/// How busy the processors were over one interval: shares of all logical processors, and counts
/// of processors busy outside this process and idle.
/// </summary>
/// <param name="Available">Whether the interval was measured; the other values are zero when not.</param>
/// <param name="SystemBusyShare">The share of all processor time the machine spent working.</param>
/// <param name="ProcessBusyShare">The share of all processor time this process spent working.</param>
/// <param name="ExternalBusyProcessors">Logical processors kept busy by everything but this process.</param>
/// <param name="IdleProcessors">Logical processors left idle.</param>
public readonly record struct HostCpuSample(
    bool Available,
    double SystemBusyShare,
    double ProcessBusyShare,
    double ExternalBusyProcessors,
    double IdleProcessors)
{
    /// <summary>
    /// The sample with every value finite and in range: shares between 0 and 1, processor counts
    /// between 0 and the machine's count. A sample with a value that is not a number is not
    /// available.
    /// </summary>
    public HostCpuSample Validated()
    {
        if (!Available || !double.IsFinite(SystemBusyShare) || !double.IsFinite(ProcessBusyShare)
            || !double.IsFinite(ExternalBusyProcessors) || !double.IsFinite(IdleProcessors))
            return default;
        double processors = Environment.ProcessorCount;
        return new(true, Math.Clamp(SystemBusyShare, 0, 1), Math.Clamp(ProcessBusyShare, 0, 1),
            Math.Clamp(ExternalBusyProcessors, 0, processors), Math.Clamp(IdleProcessors, 0, processors));
    }
}

/// <summary>Reads the machine's and this process's processor times and turns two reads into a sample.</summary>
public sealed class HostCpuSampler
{
    private readonly object _gate = new();
    private (long Busy, long Total)? _lastSystem;
    private TimeSpan _lastProcess;
    private long _lastTimestamp;

    /// <summary>The interval since the previous read; the first read is not available.</summary>
    public HostCpuSample Read()
    {
        var system = SystemTimes();
        var process = Process.GetCurrentProcess().TotalProcessorTime;
        var now = Stopwatch.GetTimestamp();
        lock (_gate)
        {
            var previous = _lastSystem;
            var previousProcess = _lastProcess;
            var previousTimestamp = _lastTimestamp;
            _lastSystem = system;
            _lastProcess = process;
            _lastTimestamp = now;
            if (system is not { } current || previous is not { } before)
                return default;

            var total = current.Total - before.Total;
            var wall = Stopwatch.GetElapsedTime(previousTimestamp, now);
            double processors = Environment.ProcessorCount;
            if (total <= 0 || wall <= TimeSpan.Zero)
                return default;
            var systemShare = (double)(current.Busy - before.Busy) / total;
            var processShare = (process - previousProcess).TotalSeconds / (wall.TotalSeconds * processors);
            return new HostCpuSample(true, systemShare, processShare,
                Math.Max(0, systemShare - processShare) * processors, (1 - systemShare) * processors).Validated();
        }
    }

    /// <summary>The machine's busy and total processor time so far, in its own units, or null.</summary>
    private static (long Busy, long Total)? SystemTimes()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Kernel time includes idle time.
                if (!GetSystemTimes(out var idle, out var kernel, out var user))
                    return null;
                var total = kernel + user;
                return (total - idle, total);
            }
            if (OperatingSystem.IsLinux())
            {
                // "cpu  user nice system idle iowait irq softirq steal ...": idle and iowait are idle.
                using var reader = new StreamReader("/proc/stat");
                var fields = reader.ReadLine()?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields is not { Length: >= 5 } || fields[0] != "cpu")
                    return null;
                var values = fields.Skip(1).Take(8).Select(f => long.Parse(f, CultureInfo.InvariantCulture)).ToArray();
                var total = values.Sum();
                var idle = values[3] + (values.Length > 4 ? values[4] : 0);
                return (total - idle, total);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or OverflowException)
        {
        }
        return null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
}
