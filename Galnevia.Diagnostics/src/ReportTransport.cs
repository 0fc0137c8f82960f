/*
 * Declares the contract that sending code works through, with HttpReportTransport as its
 * implementation, and the outcomes one try can have. The outcome decides whether a kept report is
 * tried again or dropped.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Reports;

namespace Galnevia.Diagnostics;

/// Sends reports and the files that come with them to the server.
public interface IReportTransport
{
    Task<ReportSendResult> SendAsync(ReportEnvelope envelope, CancellationToken cancellationToken);

    /// <summary>
    /// The file is attached to a report the server already holds, named by reportId.
    /// </summary>
    Task<ReportSendResult> SendFileAsync(string reportId, Stream file, string fileName, CancellationToken cancellationToken);
}

/// How a kept report came out of its try.
public enum ReportSendOutcome
{
    /// The report is with the server.
    Sent,
    /// It could not be sent now: no network, no answer in time, or the server asked to be tried again later.
    RetryLater,
    /// The server answered, and the answer is for good - the report is not sent again.
    Rejected,
    /// The server refused the credentials.
    NotAuthorized
}
