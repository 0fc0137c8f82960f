/*
 * Measures GPU engine utilization per process through the Windows Performance Data Helper API.
 * Sample opens a query on the English counter path and collects once. It then sleeps for the
 * period and collects again, because a utilization rate needs two readings. Read copies the
 * formatted per-instance values out of native memory. Busiest keeps, for each process id taken
 * from an instance name, the engine with the highest value. Any failure gives an empty dictionary,
 * and the query is closed whenever it was opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Galnevia.Host.Platform.Graphics;

/// <summary>How hard a GPU is working just now: busiest engine, as PDH's own counter reads it.</summary>
public readonly record struct GpuBusy(double Percent, string Engine);

/// <summary>
/// One PDH sample of "\GPU Engine(*)\Utilization Percentage" per engine instance.
/// </summary>
public static partial class GpuLoad
{
    private const string Counter = @"\GPU Engine(*)\Utilization Percentage";
    private const uint Success = 0x0;
    private const uint MoreData = 0x800007D2; // PDH_MORE_DATA
    private const uint FormatDouble = 0x00000200; // PDH_FMT_DOUBLE

    /// <summary>
    /// Matches PDH's formatted item for a double value: a pointer to the instance name, the item's
    /// status, and the value, which sits after the status at 8-byte alignment.
    /// </summary>
    private unsafe struct CounterItem
    {
        public char* Name;
        public uint Status;
        public double Value;
    }

    [LibraryImport("pdh.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial uint PdhOpenQueryW(string? dataSource, nuint userData, out nint query);
    /// <summary>
    /// The English variant accepts the counter path in English whatever the system's display
    /// language is.
    /// </summary>
    [LibraryImport("pdh.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial uint PdhAddEnglishCounterW(nint query, string path, nuint userData, out nint counter);
    [LibraryImport("pdh.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial uint PdhGetFormattedCounterArrayW(
        nint counter, uint format, ref uint bytes, ref uint items, CounterItem* buffer);
    [LibraryImport("pdh.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial uint PdhCollectQueryData(nint query);
    [LibraryImport("pdh.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial uint PdhCloseQuery(nint query);

    /// <summary>Busiest engine instance per process — keys are the engine names' pid values.</summary>
    public static IReadOnlyDictionary<int, GpuBusy> Sample(TimeSpan period)
    {
        nint query = 0;
        try
        {
            // Short-circuiting stops at the first step that fails, so counter is used only after
            // all three steps have succeeded.
            if (PdhOpenQueryW(null, 0, out query) != Success
                || PdhAddEnglishCounterW(query, Counter, 0, out var counter) != Success
                || PdhCollectQueryData(query) != Success)
            {
                // Sleeping on failure too makes the call take about the same time either way, so a
                // caller that loops on Sample does not spin.
                Thread.Sleep(period);
                return new Dictionary<int, GpuBusy>();
            }
            // The first collection only sets a baseline; the second one, after the period, yields
            // the utilization over that interval.
            Thread.Sleep(period);
            return PdhCollectQueryData(query) != Success
                ? new Dictionary<int, GpuBusy>()
                : Busiest(Read(counter));
        }
        finally
        {
            // Closing the query also frees the counter that was added to it.
            if (query != 0) PdhCloseQuery(query);
        }
    }

    /// <summary>One engine name set's worth: pid_&lt;pid&gt;_&lt;luid&gt;_phys_&lt;n&gt;_eng_&lt;m&gt;_engtype_&lt;type&gt;.</summary>
    [GeneratedRegex(@"^pid_(\d+)_.*_engtype_(.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex EngineName();

    /// <summary>
    /// Skips values of zero or below. The strictly higher value wins, so on a tie the engine seen
    /// first stays; for example, pid 42 with 3D at 12.5 and Copy at 30 gives 42 → (30, Copy).
    /// </summary>
    internal static IReadOnlyDictionary<int, GpuBusy> Busiest(IEnumerable<(string Name, double Value)> engines)
    {
        var busiest = new Dictionary<int, GpuBusy>();
        foreach (var (name, value) in engines)
        {
            // Group 1 is the digits after "pid_". Because the first .* is greedy, group 2 is
            // everything after the last "_engtype_".
            var match = EngineName().Match(name);
            // NumberStyles.None rejects signs and spaces, and a pid too large for an int fails to
            // parse, so that name is skipped.
            if (value <= 0 || !match.Success ||
                !int.TryParse(match.Groups[1].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
                continue;
            if (!busiest.TryGetValue(pid, out var best) || best.Percent < value)
                busiest[pid] = new GpuBusy(value, match.Groups[2].Value);
        }
        return busiest;
    }

    private static unsafe List<(string Name, double Value)> Read(nint counter)
    {
        // The first call passes no buffer, so PDH reports the byte size it needs with
        // PDH_MORE_DATA; any other status, or a size of zero, means there is nothing to read.
        var bytes = 0u;
        var items = 0u;
        var result = new List<(string, double)>();
        if (PdhGetFormattedCounterArrayW(counter, FormatDouble, ref bytes, ref items, null) != MoreData || bytes == 0)
            return result;
        // A single native block holds the item array and the strings that the Name pointers point
        // into, so each name is copied into a managed string before the block is freed.
        var buffer = (CounterItem*)NativeMemory.Alloc(bytes);
        try
        {
            if (PdhGetFormattedCounterArrayW(counter, FormatDouble, ref bytes, ref items, buffer) != Success)
                return result;
            for (var i = 0; i < items; i++)
            {
                // Items with a null name or a status other than success are dropped.
                if (buffer[i].Name != null && buffer[i].Status == Success)
                    result.Add((new string(buffer[i].Name), buffer[i].Value));
            }
            return result;
        }
        finally { NativeMemory.Free(buffer); }
    }
}
