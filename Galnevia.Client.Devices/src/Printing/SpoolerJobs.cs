using Galnevia.Client.Devices.Printing.Native;

namespace Galnevia.Client.Devices.Printing;

/// <summary>What is to be told of a queue's jobs when a document is handed over.</summary>
internal static class SpoolerJobs
{
    /// <summary>JOB_STATUS_DELETING: on its way out.</summary>
    private const uint Deleting = 0x00000004;

    /// <summary>JOB_STATUS_PRINTED.</summary>
    private const uint Printed = 0x00000080;

    /// <summary>JOB_STATUS_DELETED.</summary>
    private const uint Deleted = 0x00000100;

    /// <summary>JOB_STATUS_COMPLETE: the job's behind it.</summary>
    private const uint Complete = 0x00001000;

    /// <summary>The id to start counting from: the highest there is now, <c>0</c> when the queue is empty.</summary>
    public static uint HighestId(IEnumerable<SpoolerJob> jobs) => jobs.Select(job => job.Id).DefaultIfEmpty().Max();

    /// <summary>The jobs that are ours and still in line to print: newer than <paramref name="baseline"/>, named <paramref name="documentName"/> and owned by <paramref name="user"/>.</summary>
    /// <remarks>Jobs that are being deleted, deleted, printed or complete are left out.</remarks>
    public static IReadOnlyList<uint> Ours(IEnumerable<SpoolerJob> jobs, uint baseline, string documentName, string user) =>
    [.. jobs.Where(job =>
            job.Id > baseline
            && string.Equals(job.Document, documentName, StringComparison.Ordinal)
            && string.Equals(job.User, user, StringComparison.OrdinalIgnoreCase)
            && (job.Status & (Deleting | Printed | Deleted | Complete)) == 0)
        .Select(job => job.Id)];
}
