/*
 * Holds one job's changing IPP state: what the client submitted, the state and reason reported
 * back, upload progress, and the timestamps that PrinterEntry.Prune uses to abort idle jobs and
 * drop finished ones.
 */
using SharpIpp.Protocol.Models;

namespace Galnevia.Ipp;

/// <summary>
/// A job as IPP sees it, from the request that created it until it finishes. Created and
/// updated under its printer's lock.
/// </summary>
internal sealed class IppJob
{
    public required int Id { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>The attributes submitted with the job.</summary>
    public required IppJobAttributes Attributes { get; init; }

    /// <summary>The idle timeout counts from it.</summary>
    public DateTimeOffset LastActivity { get; set; }

    /// <summary>Set while a request is uploading: a job cannot be both printing and still accepting.</summary>
    public bool Receiving { get; set; }

    public JobState State { get; set; } = JobState.Pending;

    /// <summary>Echoed in `job-state-reasons`.</summary>
    public string StateReason { get; set; } = "job-incoming";

    public DateTimeOffset? FinishedAt { get; set; }

    /// <summary>Bytes received so far for this job.</summary>
    public long DocumentBytes { get; set; }

    /// <summary>Cancels the upload that is still running for this job.</summary>
    public CancellationTokenSource? Upload { get; set; }

    /// <summary>
    /// Canceled, Aborted and Completed are terminal. Prune aborts only jobs where this is false and
    /// removes only jobs where it is true, and WaitingJobCount counts the rest.
    /// </summary>
    public bool IsFinished => State is JobState.Canceled or JobState.Aborted or JobState.Completed;
}
