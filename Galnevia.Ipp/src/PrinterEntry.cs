/*
 * Keeps one printer's settings and its jobs, keyed by id, in memory that callers touch only while
 * holding the lock object. Prune is the housekeeping pass: it first aborts jobs whose upload has
 * stalled, then removes finished jobs, oldest first, that are past retention or over the
 * remembered-job limit. Finish is the one place where a job reaches a terminal state along with
 * its timestamps.
 */
using SharpIpp.Protocol.Models;

namespace Galnevia.Ipp;

/// <summary>
/// One server printer: its IPP description, its jobs, and its gate.
/// </summary>
/// <remarks>
/// Every mutable field is read and written under <see cref="Gate"/>; the lock is held only over
/// memory work.
/// </remarks>
internal sealed class PrinterEntry
{
    public PrinterEntry(IppPrinterDescription description, DateTimeOffset now)
    {
        Description = description;
        Accepting = true;
        StopReason = "paused";
        ConfigChangedAt = now;
        StateChangedAt = now;
        RemovedScope = new CancellationTokenSource();
        Jobs = [];
    }

    public object Gate { get; } = new();

    public IppPrinterDescription Description { get; set; }

    public bool Accepting { get; set; }

    public string StopReason { get; set; }

    public DateTimeOffset ConfigChangedAt { get; set; }

    public DateTimeOffset StateChangedAt { get; set; }

    public bool Removed { get; set; }

    /// <summary>Cancelled the moment this printer is removed, so uploads running then are told to stop.</summary>
    public CancellationTokenSource RemovedScope { get; }

    /// <summary>Keyed by job id.</summary>
    public Dictionary<int, IppJob> Jobs { get; }

    /// <summary>
    /// Aborts jobs whose upload went quiet and drops finished jobs past the retention or beyond
    /// the number of jobs remembered.
    /// </summary>
    public void Prune(DateTimeOffset now, IppServerLimits limits)
    {
        // A job that is mid-upload is never aborted here, however long it has been quiet; only an
        // idle job waiting between requests times out, and Finish marks it so the second pass sees
        // it as finished.
        foreach (var job in Jobs.Values)
        {
            if (!job.IsFinished && !job.Receiving && now - job.LastActivity > limits.JobIncomingTimeout)
            {
                Finish(job, JobState.Aborted, "aborted-by-system", now);
            }
        }

        // Finished jobs go into a list first, so Jobs can be removed from below without changing
        // the dictionary while it is being enumerated.
        List<IppJob>? finished = null;
        foreach (var job in Jobs.Values)
        {
            if (!job.IsFinished)
            {
                continue;
            }

            finished ??= [];
            finished.Add(job);
        }

        if (finished is null)
        {
            return;
        }

        finished.Sort(static (a, b) => Nullable.Compare(a.FinishedAt, b.FinishedAt));
        // With MaxRememberedJobs 10 and 13 jobs, excess is 3. The three oldest finished jobs go
        // even if they have not expired, and each expired removal also counts against the excess
        // because it shrinks Jobs too.
        var excess = Jobs.Count - limits.MaxRememberedJobs;
        foreach (var job in finished)
        {
            var expired = now - job.FinishedAt > limits.FinishedJobRetention;
            if (expired || excess > 0)
            {
                Jobs.Remove(job.Id);
                excess--;
            }
        }
    }

    public int WaitingJobCount()
    {
        var count = 0;
        foreach (var job in Jobs.Values)
        {
            if (!job.IsFinished)
            {
                count++;
            }
        }

        return count;
    }

    public static void Finish(IppJob job, JobState state, string reason, DateTimeOffset now)
    {
        job.State = state;
        job.StateReason = reason;
        job.FinishedAt = now;
        job.LastActivity = now;
    }
}
