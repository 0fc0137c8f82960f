using System.Collections.Generic;

namespace Galnevia.Protocol.Reports;

/// <summary>
/// The display configuration of a monitor.
/// </summary>
/// <param name="Width">Horizontal pixel count.</param>
/// <param name="Height">Vertical pixel count.</param>
/// <param name="Scale">The display scaling percentage (for example 100, 125).</param>
/// <param name="RefreshHz">The refresh rate.</param>
/// <param name="Primary">Whether the monitor is the primary display.</param>
public sealed record MonitorReport(int Width, int Height, int Scale, double RefreshHz, bool Primary);

/// <summary>
/// A managed crash, reported by the watchdog when a process's fatal exception was
/// observed.
/// </summary>
/// <param name="Process">The crashed process (app client, app server, or remote server).</param>
/// <param name="ExceptionType">The exception type name.</param>
/// <param name="Message">The exception message.</param>
/// <param name="StackTrace">The exception's stack trace.</param>
/// <param name="Where">The thread, or the event, the exception was observed on.</param>
/// <param name="RecentLog">The log lines immediately preceding the crash.</param>
/// <param name="UptimeSeconds">How long the process had run when it crashed.</param>
/// <param name="Fatal">Whether the exception was reported fatal.</param>
/// <param name="ExitCode">The process's exit code, when known.</param>
/// <param name="DumpBytes">The size of the attached minidump in bytes.</param>
/// <param name="Environment">The environment at the moment of the crash.</param>
public sealed record CrashReport(
    string Process,
    string ExceptionType,
    string Message,
    string StackTrace,
    string Where,
    IReadOnlyList<string> RecentLog,
    double UptimeSeconds,
    bool Fatal,
    int? ExitCode,
    long? DumpBytes,
    EnvironmentReport Environment);

/// <summary>
/// A managed hang, reported by the watchdog when a process stopped its pulse.
/// </summary>
/// <param name="Process">The hung process (app client, app server, or remote server).</param>
/// <param name="Reason">Why the process was judged hung.</param>
/// <param name="Detail">The detail accompanying the judgment.</param>
/// <param name="Pulse">The process's last pulse sample (JSON), when one could be read.</param>
/// <param name="Snapshot">The process's last self-captured snapshot (JSON), when one could be read.</param>
/// <param name="RecentLog">The log lines immediately preceding the hang.</param>
/// <param name="DumpBytes">The size of the attached minidump, when one was captured.</param>
/// <param name="Environment">The environment at the moment of the hang.</param>
public sealed record HangReport(
    string Process,
    string Reason,
    string Detail,
    string? Pulse,
    string? Snapshot,
    IReadOnlyList<string> RecentLog,
    long? DumpBytes,
    EnvironmentReport Environment);
