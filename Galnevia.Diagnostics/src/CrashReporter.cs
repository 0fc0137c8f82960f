/*
 * Turns three kinds of failure into report records and hands each to the shared Reporter's Write,
 * returning whatever Write returns or null: a caught exception, a child death the host was told
 * about, and a hang. Each entry point builds its record from scrubbed text, an optional snapshot
 * of the recent-log ring and an optional environment snapshot from the host callback. It then
 * computes a signature through ExceptionSignature, which decides which reports group together.
 * Argument checks run before each try and do throw; everything after them is caught, except
 * OutOfMemoryException, and becomes null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Galnevia.Protocol.Reports;

namespace Galnevia.Diagnostics;

/// <summary>The crash-shaped half of <see cref="Reporter"/>: pulls the exception's shape out of it and assembles
/// the one document they're all about.</summary>
/// <remarks>
/// It is deliberately a veneer, not a second queue: one writer, one <c>outbox/</c>, one sender to miss bugs in.
/// It doesn't touch the files (<see cref="Reporter"/> does all of it), and its one
/// rule is that it <em>never</em> throws. An exception thrown inside the application's handlers is how a product
/// loses an error report nobody would ever see. Every method catches everything, and what it returns on a failure
/// is nothing.
/// </remarks>
public sealed class CrashReporter
{
    /// <summary>The stack is capped after scrubbing: a stack is as much "user-sourced
    /// text" as anything else in this class, and the one place a crash handler ever has to truncate.</summary>
    public const int MaxSnapshotChars = 64 * 1024;

    /// <summary>
    /// The one writer behind all three paths; every report leaves through its Write.
    /// </summary>
    private readonly Reporter _reporter;
    /// <summary>
    /// Optional; without it, caught-exception reports carry an empty recent-log list.
    /// </summary>
    private readonly RecentLogBuffer? _recent;
    /// <summary>
    /// Host-supplied environment source, only ever read through Environment() so a throwing
    /// callback costs the environment, not the report.
    /// </summary>
    private readonly Func<EnvironmentReport>? _environment;
    private readonly string _process;

    /// <summary>
    /// Everything is late-bound because the parts live in other libraries that can't be referenced from here, and
    /// the <paramref name="environment"/> one legitimately comes from the host: it's the environment the host
    /// cares about rather than the one this library happens to run in.
    /// </summary>
    /// <remarks>
    /// <paramref name="process"/> is on every report because a query across them usually wants to narrow by who
    /// wrote it.
    /// </remarks>
    public CrashReporter(Reporter reporter, string process, RecentLogBuffer? recent = null, Func<EnvironmentReport>? environment = null)
    {
        _reporter = reporter ?? throw new ArgumentNullException(nameof(reporter));
        // Stamped on every caught-exception and failure report, so it is rejected here once rather
        // than checked on each report.
        ArgumentException.ThrowIfNullOrEmpty(process);
        _process = process;
        _recent = recent;
        _environment = environment;
    }

    /// <summary>False means there is no telemetry folder, so nothing <em>can</em> be written.</summary>
    public bool Enabled => _reporter.Enabled;

    /// <summary>Reports an exception as it was <em>caught</em>.</summary>
    /// <remarks>
    /// The signature comes from <see cref="ExceptionSignature"/>: the exception type, the cause chain's root type and
    /// the innermost own-code frame.
    /// </remarks>
    public string? Report(Exception exception, bool fatal, int? exitCode = null, string? sessionId = null)
    {
        // This check is outside the try, so a null exception is the one case where Report throws
        // instead of returning null.
        ArgumentNullException.ThrowIfNull(exception);
        try
        {
            // The innermost own-code frame, or the first frame seen when the chain has none; it is
            // stored in the report and also feeds the signature through Compute.
            var where = ExceptionSignature.Where(exception);
            var report = new CrashReport(
                _process,
                exception.GetType().FullName ?? exception.GetType().Name,
                ExceptionSignature.Message(exception),
                ExceptionSignature.Describe(exception),
                where,
                _recent?.Snapshot() ?? Array.Empty<string>(),
                EnvironmentFacts.UptimeSeconds(),
                Fatal: fatal,
                ExitCode: exitCode,
                DumpBytes: null,
                Environment: Environment());
            // The headline pairs the short type name with the joined message chain, e.g.
            // "IOException: disk full <- access denied" for a two-level chain, while the report
            // keeps the full type name.
            var head = exception.GetType().Name + ": " + report.Message;
            // The signature depends on the caught type, the root cause's type and the frame, so
            // two throws from the same place with different messages share one group.
            return _reporter.Write("crash", head, report, sessionId, ExceptionSignature.Compute(exception));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The invariant: a reporting call that throws is a worse experience than one that returns nothing.
            return null;
        }
    }

    /// <summary>Reports a death the host was told about rather than saw: the child's exit code and a bounded tail
    /// of its own log.</summary>
    /// <remarks><paramref name="type"/> is what separates this from the caught-exception path and what groups
    /// the reports: a field nobody could use if it were a sentence.</remarks>
    /// <param name="recentLog">The child's own log (tail), already shaped — not this process's in-memory ring.</param>
    /// <param name="dump">The dump file handed on to the reporter.</param>
    public string? ReportFailure(string type, string message, IReadOnlyList<string>? recentLog = null, int? exitCode = null,
        string? dump = null, long? dumpBytes = null, DateTimeOffset? at = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(type);
        try
        {
            // There is no exception here, so the description is empty, the frame is null and
            // uptime is zero; the caller's type fills the exception-type slot.
            var report = new CrashReport(
                _process,
                type,
                Scrub.Text(message),
                string.Empty,
                Where: null,
                recentLog ?? System.Array.Empty<string>(),
                UptimeSeconds: 0,
                Fatal: true,
                ExitCode: exitCode,
                DumpBytes: dumpBytes,
                Environment: Environment());
            // The type names WHAT died, the message's template names the shape of it, and the exit code tells the
            // failures apart. The message itself is not used, so a wording change doesn't re-group old reports as new.
            var signature = ExceptionSignature.Compute(type, exitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture), LogDigest.Template(message));
            // No session is attached, and the dump is copied, never moved, as it stays in its
            // folder; the hang path moves the dump it was given.
            return _reporter.Write("crash",
                $"{_process}: " + report.Message, report, sessionId: null, signature,
                at: at, attachment: dump, moveAttachment: false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>A process that stopped responding: the reason, a stack snapshot, and the child's tail.</summary>
    /// <remarks>
    /// <paramref name="process"/> is the hung process's name, and the signature is built from it and the reason —
    /// never the stack — so the same hang frozen in a different stack is one report group.
    /// </remarks>
    public string? ReportHang(string process, string reason, string detail, string? pulse, string? snapshot,
        IReadOnlyList<string>? recentLog = null, string? dump = null, long? dumpBytes = null, string? sessionId = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(process);
        ArgumentException.ThrowIfNullOrEmpty(reason);
        string? scrubbed;
        HangReport report;
        string signature;
        try
        {
            // The stack leaves the process by the same door the log does, and is capped after scrubbing.
            scrubbed = Scrub.Text(snapshot);
            // The cut happens after scrubbing, so a scrubbed snapshot of 70,000 characters keeps
            // its first 65,536.
            report = new HangReport(
                process,
                reason,
                Scrub.Text(detail),
                pulse is null ? null : Scrub.Text(pulse),
                scrubbed.Length <= MaxSnapshotChars ? scrubbed : scrubbed[..MaxSnapshotChars],
                recentLog ?? Array.Empty<string>(),
                dumpBytes,
                Environment());
            // The slots differ from ReportFailure's: the reason sits in the detail slot and the
            // process in the frame slot, so a hang and an exit failure of the same process hash to
            // different signatures.
            signature = ExceptionSignature.Compute("hang", reason, process);
            // The scrubbed detail becomes the headline.
            return _reporter.Write("hang", report.Detail, report, sessionId, signature, attachment: dump, moveAttachment: dump != null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The same nothing as <see cref="Report"/>.
            return null;
        }
    }

    /// <summary>
    /// Turns both a missing callback and a callback that throws (other than out-of-memory) into
    /// null, so environment collection can never abort a report.
    /// </summary>
    private EnvironmentReport? Environment()
    {
        try { return _environment?.Invoke(); }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }
}
