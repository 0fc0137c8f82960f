/*
 * Limits how many spool files may exist at once with a counter of slots, and is responsible for
 * deleting the files of jobs handed to the host. A request reserves a slot with TryReserve;
 * HandOver publishes the job, and OnDisposed later deletes its file and frees the slot. A failed
 * delete keeps the path, and its slot, in a set that a single background loop and every TryReserve
 * sweep until the file is gone, and each file's slot is freed exactly once.
 */
using System.Collections.Concurrent;

namespace Galnevia.Ipp;

/// <summary>
/// Which spool files hold a document handed over to the host, and the files whose delete has
/// not reached the disk yet.
/// </summary>
/// <remarks>
/// Each request that takes a document holds a slot; the slot is given back once its file is
/// deleted. Files whose delete fails are retried by a sweep until they are gone.
/// </remarks>
internal sealed class SpoolLedger
{
    /// <summary>A line every this many unsuccessful sweeps keeps an unresolvable directory visible without filling the log.</summary>
    private const int ReminderEvery = 12;

    /// <summary>
    /// Jobs whose file this ledger must delete. Removing a job from this set is what entitles the
    /// remover to free its slot, so only one of HandOver and OnDisposed can release it.
    /// </summary>
    private readonly ConcurrentDictionary<IppReceivedJob, byte> _handedOver = new();
    private readonly int _capacity;
    private readonly Action<string> _log;
    private readonly TimeSpan _retryInterval;
    private readonly CancellationToken _stop;

    // Paths whose delete has not succeeded yet.
    private readonly ConcurrentDictionary<string, byte> _undeletable =
        new(StringComparer.OrdinalIgnoreCase);

    private int _inUse;
    private int _retrying;
    private Task _retryLoop = Task.CompletedTask;

    public SpoolLedger(int capacity, Action<string> log, TimeSpan retryInterval, CancellationToken stop)
    {
        _capacity = capacity;
        _log = log;
        _retryInterval = retryInterval;
        _stop = stop;
    }

    /// <summary>The slots currently held; the rest of the slots are free.</summary>
    public int InUse => Volatile.Read(ref _inUse);

    public int HandedOverCount => _handedOver.Count;

    /// <summary>Spool files whose delete has not succeeded yet.</summary>
    public int UndeletableCount => _undeletable.Count;

    /// <summary>Takes a slot; <see cref="Release"/> gives it back.</summary>
    public bool TryReserve()
    {
        // The places that free a slot, so a request refused now is not refused later.
        if (!_undeletable.IsEmpty)
        {
            RetryUndeletable();
        }

        while (true)
        {
            var current = Volatile.Read(ref _inUse);
            if (current >= _capacity)
            {
                return false;
            }

            // A compare-and-swap loop, so concurrent reservations never push the count past
            // capacity; a thread that loses the race rereads and tries again.
            if (Interlocked.CompareExchange(ref _inUse, current + 1, current) == current)
            {
                return true;
            }
        }
    }

    public void Release() => Interlocked.Decrement(ref _inUse);

    /// <summary>
    /// Hands the job to the host. The job stays in the set only if the host keeps it; when it
    /// does not, its slot is given back.
    /// </summary>
    public bool HandOver(IppReceivedJob job, Func<IppReceivedJob, bool> publish)
    {
        // The job is added before publishing, so if the host disposes it during publish,
        // OnDisposed already finds it and deletes the file.
        _handedOver[job] = 0;
        if (publish(job))
        {
            return true;
        }

        // If OnDisposed has already removed the job, the slot was handled there and must not be
        // released twice.
        if (_handedOver.TryRemove(job, out _))
        {
            Release();
        }

        return false;
    }

    /// <summary>
    /// Deletes the job's file once the job is disposed: the slot comes back now if the delete
    /// succeeds, and on <see cref="RetryUndeletable"/> once it does.
    /// </summary>
    public void OnDisposed(IppReceivedJob job)
    {
        // Only jobs still in the set are deleted, so disposing the same job a second time does
        // nothing.
        if (!_handedOver.TryRemove(job, out _))
        {
            return;
        }

        var path = job.DocumentPath;
        if (TryDelete(path, out var failure))
        {
            Release();
            return;
        }

        // The file is not removed, so its slot stays taken until it is.
        if (_undeletable.TryAdd(path, 0))
        {
            // This is logged only the first time a path fails.
            Log(
                $"The spool file of job {job.JobId} could not be deleted ({failure}); it is tried again until it can be.");
        }

        ScheduleRetry();
    }

    /// <summary>Sweeps the paths whose delete failed earlier.</summary>
    public void RetryUndeletable()
    {
        foreach (var path in _undeletable.Keys)
        {
            // File.Delete does not throw for a file that is already gone, so two racing sweeps can
            // both succeed; only the sweep whose TryRemove wins releases the slot.
            if (TryDelete(path, out _) && _undeletable.TryRemove(path, out _))
            {
                Release();
            }
        }
    }

    /// <summary>Shutdown: every open job is disposed, then the sweep deletes whatever is left over.</summary>
    public void DisposeJobs()
    {
        // ConcurrentDictionary enumeration tolerates removals made while it runs.
        foreach (var job in _handedOver.Keys)
        {
            job.Dispose();
        }

        RetryUndeletable();
    }

    /// <summary>The task draining <see cref="_undeletable"/> now.</summary>
    public Task WaitForRetryLoopAsync() => Volatile.Read(ref _retryLoop);

    /// <summary>
    /// One attempt here; the loop keeps the trying.
    /// </summary>
    private static bool TryDelete(string path, out string failure)
    {
        failure = string.Empty;
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failure = ex.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// One task while the directory keeps failing: it sleeps between sweeps and ends when there
    /// is nothing left to retry or the ledger is shutting down.
    /// </summary>
    private void ScheduleRetry()
    {
        // The 0-to-1 swap on _retrying lets only one loop run at a time, and no loop starts once
        // the stop token has fired.
        if (_stop.IsCancellationRequested
            || Interlocked.CompareExchange(ref _retrying, 1, 0) != 0)
        {
            return;
        }

        Volatile.Write(ref _retryLoop, Task.Run(RetryLoopAsync));
    }

    private async Task RetryLoopAsync()
    {
        var failed = false;
        try
        {
            // Each round waits first and then sweeps; the loop ends once the set is empty or stop
            // is requested.
            for (var round = 1; !_stop.IsCancellationRequested && !_undeletable.IsEmpty; round++)
            {
                await Task.Delay(_retryInterval, _stop).ConfigureAwait(false);
                RetryUndeletable();

                // With ReminderEvery at 12, the count is logged after rounds 12, 24 and so on
                // while files remain.
                if (round % ReminderEvery == 0 && !_undeletable.IsEmpty)
                {
                    Log(
                        $"Spool files that cannot be deleted yet: {_undeletable.Count}; each of them keeps a place on disk.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The listener's stop.
        }
        catch (Exception ex)
        {
            failed = true;
            Log($"Deleting the spool files that are left failed: {ex.GetType().Name}.");
        }
        finally
        {
            Volatile.Write(ref _retrying, 0);
        }

        // The flag is cleared before this check. A path added by OnDisposed while the loop was
        // ending, whose ScheduleRetry found the flag still set, therefore still gets a new loop.
        if (!failed && !_undeletable.IsEmpty)
        {
            ScheduleRetry();
        }
    }

    /// <summary>
    /// A log that throws must not decide the outcome of a delete.
    /// </summary>
    private void Log(string line)
    {
        try
        {
            _log(line);
        }
        catch (Exception)
        {
        }
    }
}
