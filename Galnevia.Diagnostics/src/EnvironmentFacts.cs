/*
 * Gathers facts about the machine into an EnvironmentReport and derives labels and keys from a
 * report. Collect merges the host's GPU, monitor, elevation and notes lists with what the runtime
 * reports about OS, architecture, processors, memory, culture and time zone. Fingerprint hashes a
 * fixed selection of those fields into a short key for bucketing reports from alike machines, and
 * Line renders a readable summary for log headers. Platform, UptimeSeconds and ProcessName are
 * standalone helpers that need no report, and nothing here keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galnevia.Protocol.Reports;

namespace Galnevia.Diagnostics;

/// <summary>The environment a report was produced in (<see cref="EnvironmentReport"/>) and the grains built
/// from it — so exact matches and "N others on …" buckets come out of the same code path.</summary>
/// <remarks>
/// The GPU list and monitor geometry are the host's to read; the fingerprint is computed here, because a client
/// bucket key and the server's must agree byte for byte.
/// </remarks>
public static class EnvironmentFacts
{
    /// <summary>The host's view of the machine. Each argument is collected by the host, which owns the platform calls.</summary>
    public static EnvironmentReport Collect(
        IReadOnlyList<string>? graphicsCards = null,
        IReadOnlyList<MonitorReport>? monitors = null,
        bool elevated = false,
        IReadOnlyList<string>? notes = null)
    {
        var os = RuntimeInformation.OSDescription;
        var version = Environment.OSVersion.Version;
        // .NET 5+ may report the product without the build number that kernel-level symptoms actually line up
        // with — so it is appended on Windows when it is missing.
        if (OperatingSystem.IsWindows() && !os.Contains(version.Build.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
        {
            os = $"{os} (build {version.Build})";
        }

        long memoryMb;
        // Whole mebibytes, truncated by integer division; if the GC memory info can't be read, 0
        // is recorded rather than failing the collection.
        try { memoryMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024); }
        catch (Exception e) when (e is not OutOfMemoryException) { memoryMb = 0; }

        return new EnvironmentReport(
            os,
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            RuntimeInformation.FrameworkDescription,
            Environment.ProcessorCount,
            memoryMb,
            graphicsCards ?? Array.Empty<string>(),
            monitors ?? Array.Empty<MonitorReport>(),
            elevated,
            CultureInfo.CurrentUICulture.Name,
            TimeZoneInfo.Local.Id,
            notes ?? Array.Empty<string>());
    }

    /// <summary>The host's platform as a label, from the same architecture as the report's environment.</summary>
    public static string Platform() => Platform(RuntimeInformation.IsOSPlatform, RuntimeInformation.ProcessArchitecture);

    /// <summary>The testable seam: the platform's choice of label given how it was asked.</summary>
    public static string Platform(Func<OSPlatform, bool> isSystem, Architecture architecture)
    {
        ArgumentNullException.ThrowIfNull(isSystem);
        // Checks run in this fixed order and the first match wins, e.g. Linux on Arm64 gives
        // "linux-arm64"; a system none of the four matches gives "other-" plus the architecture.
        return (isSystem(OSPlatform.Windows) ? "windows"
            : isSystem(OSPlatform.OSX) ? "mac"
            : isSystem(OSPlatform.Linux) ? "linux"
            : isSystem(OSPlatform.FreeBSD) ? "freebsd"
            : "other") + "-" + architecture.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// The multi-report grain: os•arch•runtime•processors•memMB•GPUs•"WxH@scale" monitors•elevated•notes,
    /// 16 hex characters. It must stay byte-identical with the server's implementation, which buckets by it.
    /// </summary>
    public static string Fingerprint(EnvironmentReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Canonical field order as one object so JSON's escaping/Unicode rules apply to the GPU/monitor strings.
        var canonicalBytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            report.Os, report.Architecture, report.Runtime, report.Processors, report.MemoryMb,
            report.GraphicsCards,
            Monitors = report.Monitors.Select(m => $"{m.Width}x{m.Height}@{m.Scale}").ToArray(),
            report.Elevated, report.Notes,
        }, ReportJson.Options);
        // Only the first 8 bytes of the SHA-256 digest are kept, giving 16 lowercase hex
        // characters; changing the field list, their order, the monitor format or
        // ReportJson.Options changes every fingerprint.
        return Convert.ToHexString(SHA256.HashData(canonicalBytes).AsSpan(0, 8)).ToLowerInvariant();
    }

    /// <summary>Seconds since the process started.</summary>
    public static double UptimeSeconds()
    {
        try
        {
            // Local now minus local start time, clamped at zero so a clock stepped backwards can't
            // give a negative uptime; an unreadable start time also gives 0.
            return Math.Max(0, (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalSeconds);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return 0;
        }
    }

    /// <summary>The process's file name, followed by the mode when one is given.</summary>
    public static string ProcessName(string? mode = null)
    {
        // "Galnevia" is used only when ProcessPath is null; with a mode, e.g. "app.exe" and
        // "worker", the result is "app.exe worker".
        var name = System.IO.Path.GetFileName(Environment.ProcessPath ?? "Galnevia");
        return string.IsNullOrEmpty(mode) ? name : $"{name} {mode}";
    }

    /// <summary>One line for a log header: OS, then GPU(s), then monitor geometry.</summary>
    public static string Line(EnvironmentReport report)
    {
        // Unlike Fingerprint, monitors show only width and height here, e.g. "Linux, GPU A + GPU
        // B, 2560x1440 + 1920x1080"; empty lists leave their part out.
        ArgumentNullException.ThrowIfNull(report);
        var sb = new StringBuilder(report.Os);
        if (report.GraphicsCards.Count > 0)
        {
            sb.Append(", ").Append(string.Join(" + ", report.GraphicsCards));
        }

        if (report.Monitors.Count > 0)
        {
            sb.Append(", ").Append(string.Join(" + ", report.Monitors.Select(m => $"{m.Width}x{m.Height}")));
        }

        return sb.ToString();
    }
}
