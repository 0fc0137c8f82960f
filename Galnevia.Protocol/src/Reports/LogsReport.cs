/*
 * Immutable record of a log upload: reason, file names, total bytes and an optional list of files
 * left out.
 */
namespace Galnevia.Protocol.Reports;

public sealed record LogsReport(string Reason, IReadOnlyList<string> Files, long Bytes,
    IReadOnlyList<string>? LeftOut = null)
{
    /// <summary>
    /// Known Reason texts; the record itself does not restrict Reason to these.
    /// </summary>
    public const string Requested = "requested";
    public const string Sent = "sent";
    public const string Crash = "crash";
    public const string Session = "session";
    public const string Periodic = "periodic";
    public const string Startup = "startup";
    public const string Failure = "failure";
    public const string FailureFollowUp = "failure-followup";
}
