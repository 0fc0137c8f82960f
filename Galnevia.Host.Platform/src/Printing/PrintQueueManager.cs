/*
 * Adds and removes the print queues and ports of shared printers, and watches the queues it holds.
 * An add runs on a background thread behind a one-at-a-time gate, while the printer is held in a
 * map so that clean-up passes skip it. Every spooler call, whether listing or removing, runs on a
 * thread of its own under a time limit, so a stuck call is left behind rather than blocking its
 * caller. Removal works from journal entries: it polls the queue and port lists, removes the
 * matching queues first and their ports only after a grace period, and clears the entry once
 * nothing is left. A single watch thread, started when the first queue is tracked and stopped on
 * dispose, raises a loss after a set number of misses in a row, and each add is settled at most
 * once across the request, the add thread and any clean-up thread.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// Creates the print queues of shared printers on this PC and removes the
/// queues and ports it made, based on a journal of what was made.
/// </summary>
public sealed partial class PrintQueueManager : IDisposable
{
    private readonly IPrintQueueSystem _system;
    /// <summary>
    /// Validated in the constructor before any use; it supplies every timeout, poll interval and
    /// grace period used below, and the optional log sink.
    /// </summary>
    private readonly PrintQueueOptions _options;
    /// <summary>
    /// Taken from the options when they set one, else the system clock; it is only used to age
    /// journal entries in IsYoung, while elapsed times inside loops use stopwatches.
    /// </summary>
    private readonly TimeProvider _time;

    // One add at a time: Windows' Add Printer call runs behind this gate,
    // and a waiter gives up on its turn after the add timeout.
    private readonly SemaphoreSlim _addGate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose; the watch loop sleeps on its wait handle, so a dispose wakes the loop
    /// at once instead of after a full watch interval.
    /// </summary>
    private readonly CancellationTokenSource _disposing = new();

    // The printers whose queue is held: null while an add for the printer
    // is going on, the queue once it is tracked.
    private readonly object _heldGate = new();
    /// <summary>
    /// Unhold removes only a null placeholder and Release only the very instance that is stored, so
    /// a late settle of one add cannot drop a queue tracked since then.
    /// </summary>
    private readonly Dictionary<Guid, PrintQueue?> _held = [];
    /// <summary>
    /// Guards both the one-time creation of the watch thread and its read in JoinWatch, so dispose
    /// sees a thread that was started concurrently.
    /// </summary>
    private readonly object _watchStartGate = new();
    /// <summary>
    /// Serialises CheckQueues so that the watch loop and a direct call never count misses for the
    /// same queue twice in one round.
    /// </summary>
    private readonly object _checkGate = new();
    private Thread? _watchThread;
    /// <summary>
    /// Zero while live, one once disposed; it is set with Interlocked.Exchange and read with
    /// Volatile.Read by the public methods and by StartWatch.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Creates the desktop printer integration on the system's print queues.
    /// </summary>
    public PrintQueueManager(PrintQueueJournal journal, PrintQueueOptions? options = null)
        : this(new WmiPrintQueueSystem(), journal, options)
    {
    }

    /// <summary>For tests: the system is a stand-in.</summary>
    internal PrintQueueManager(
        IPrintQueueSystem system,
        PrintQueueJournal journal,
        PrintQueueOptions? options = null)
    {
        _system = system ?? throw new ArgumentNullException(nameof(system));
        Journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _options = options ?? new PrintQueueOptions();
        // Runs on the defaults as well as on given options, so bad values fail here and not in the
        // middle of an add or a removal.
        _options.Validate();
        _time = _options.TimeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The journal of the queues made on this PC and the ports made with
    /// them.
    /// </summary>
    public PrintQueueJournal Journal { get; }

    /// <summary>
    /// The Location of a printer's queue and port, so they can be told
    /// apart from the ones the user made and tied to a printer.
    /// </summary>
    public static string LocationOf(Guid printerUuid) => $"Galnevia {printerUuid:D}";

    /// <summary>
    /// Makes one printer's queue from its IPP printer URL.
    /// </summary>
    /// <param name="settled">
    /// Called once, whenever the add is over for good — on every way out.
    /// </param>
    public async Task<PrintQueue?> AddQueueAsync(
        Guid printerUuid,
        Uri printerUrl,
        Action? settled = null,
        CancellationToken cancellationToken = default)
    {
        // The release action is Unhold, so settling the attempt drops the printer's hold only
        // while it is still a placeholder, not once a queue for it is tracked.
        var attempt = new AddAttempt(printerUuid, settled, Log, () => Unhold(printerUuid));
        try
        {
            // Any exception from the add reaches the catch below before it is rethrown unchanged
            // to the caller.
            return await AddCoreAsync(attempt, printerUuid, printerUrl, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The settlement is left to the clean-up that started with the
            // add, when there is one, rather than doubled.
            if (!attempt.IsCleaningUp)
            {
                attempt.Settle();
            }
            // A bare throw keeps the original stack trace of the failure.
            throw;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only the first call goes on; every later Dispose returns at once, so cancelling and
        // joining happen once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Wakes the watch loop out of its wait, so it leaves its loop before its next check.
        _disposing.Cancel();
        // A Dispose that runs on the watch thread itself, such as from a loss handler raised by
        // CheckQueues, does not wait on its own thread.
        JoinWatch();
    }

    /// <summary>
    /// Starts one add on a thread of its own, with Windows' call behind the
    /// gate. The thread is a background thread, so it cannot keep the
    /// process from exiting.
    /// </summary>
    private Task<PrintQueueResult> StartAdd(
        AddAttempt attempt,
        Uri printerUrl)
    {
        // Continuations run asynchronously, so an awaiting caller does not resume on the add
        // thread while that thread still holds the gate before its finally releases it.
        var done = new TaskCompletionSource<PrintQueueResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                // The wait blocks the add thread, never the caller; with an AddTimeout of 60 s and
                // an earlier add stuck in Windows, this one is called off after 60 s without
                // taking the gate.
                if (!_addGate.Wait(_options.AddTimeout))
                {
                    // The turn never came: the add is called off before it
                    // starts.
                    attempt.TryAbandon();
                    // The gate was not taken on this path, so nothing is released; the result is a
                    // failure and not an exception, so the task never faults.
                    done.SetResult(PrintQueueResult.FromCode(
                        PrintQueueOutcomes.FromWin32(1460),
                        "adding the queue",
                        "an earlier add did not finish"));
                    return;
                }

                try
                {
                    // TryStart decides the race with GiveUpOnAddAsync: Windows is asked only when
                    // it wins, and otherwise a failure result is returned and the gate still goes
                    // back in the finally.
                    done.SetResult(attempt.TryStart()
                        ? _system.AddIppQueue(printerUrl, LocationOf(attempt.PrinterUuid))
                        : PrintQueueResult.FromCode(
                            unchecked((int)0x80004005),
                            "adding the queue",
                            "the add was given up on before it began"));
                }
                finally
                {
                    // Released even when AddIppQueue throws, so one failing add cannot block every
                    // later add until its timeout.
                    _addGate.Release();
                }
            }
            catch (Exception failure)
            {
                // TrySetResult because the result may already be set when the failure comes after
                // it; every failure becomes a result, so awaiting this task never throws.
                done.TrySetResult(PrintQueueResult.FromCode(
                    unchecked((int)0x80004005),
                    "adding the queue",
                    failure.GetType().Name + ": " + failure.Message));
            }
        }) { IsBackground = true, Name = "Galnevia print queue add" };
        // Started only after the delegate is built; the task is returned at once and completes
        // when the thread sets a result.
        thread.Start();

        return done.Task;
    }

    /// <summary>
    /// One request gives up on its add without cancelling it. When it never
    /// started, there is nothing of it to remove: <see
    /// cref="AddAttempt.TryAbandon"/> keeps it from starting. When Windows'
    /// Add Printer call is in flight no wait can cancel it, so whatever it
    /// leaves behind is removed once it returns. What is waited on for that
    /// is bounded.
    /// </summary>
    private async Task GiveUpOnAddAsync(AddAttempt attempt, Task<PrintQueueResult> adding)
    {
        // True while the add had not reached Windows: the add thread's TryStart then fails, so
        // nothing is made and only the journal entry needs clearing.
        if (attempt.TryAbandon())
        {
            Log($"the add for printer {attempt.PrinterUuid:D} is called off before Windows was asked for it");
            ClearJournal(attempt.Entry);
            attempt.Settle();
            return;
        }

        // Here TryStart won, so Windows' call is in flight and cannot be stopped; a reaper thread
        // waits for it so that the request does not.
        Log($"the add for printer {attempt.PrinterUuid:D} is given up on; what Windows makes of it is removed when it returns");
        var cleaning = StartCleaning(
            attempt,
            "Galnevia print queue reaper",
            () =>
            {
                // Blocks the reaper thread until AddIppQueue returns; StartAdd turns every failure
                // into a result, so this yields a flag rather than throwing.
                var madeIt = adding.GetAwaiter().GetResult().Succeeded;
                // Nothing more is coming from this add, so a young entry is not kept pending; no
                // token is passed, so only the removal's own time limit stops it.
                RemoveEntry(attempt.Entry, nothingMoreIsComing: true, CancellationToken.None, madeIt);
            });
        // Returns once the reaper is done or once AbandonedAddWait runs out, and the reaper goes
        // on alone after that.
        await WaitForCleanUpAsync(cleaning).ConfigureAwait(false);
    }

    /// <summary>
    /// One add is over: whatever Windows made is removed again. An add that
    /// was called off only has its journal entry cleared.
    /// </summary>
    private async Task FinishAsync(AddAttempt attempt, bool windowsMadeIt)
    {
        // Set only when TryAbandon won, so Windows never saw this add and there is nothing of it
        // to remove.
        if (attempt.WasCalledOff)
        {
            ClearJournal(attempt.Entry);
            attempt.Settle();
            return;
        }
        // The add is over and its result is known, so whatever it left is removed with no more
        // waiting for a late queue unless Windows reported making one.
        var cleaning = StartCleaning(
            attempt,
            "Galnevia print queue clean-up",
            () => RemoveEntry(attempt.Entry, nothingMoreIsComing: true, CancellationToken.None, windowsMadeIt));
        await WaitForCleanUpAsync(cleaning).ConfigureAwait(false);
    }

    /// <summary>
    /// Removing what an add left behind happens off the caller's thread.
    /// The threads are background threads, so this cannot keep the process
    /// from exiting.
    /// </summary>
    private static Task StartCleaning(
        AddAttempt attempt,
        string name,
        Action work)
    {
        // Set before the thread starts, so a failure rethrown through AddQueueAsync sees
        // IsCleaningUp and leaves settling to this thread.
        attempt.CleaningUp();
        return OwnThread(name, () =>
        {
            try
            {
                work();
            }
            finally
            {
                // Settles even when the removal throws; that failure then faults the returned task
                // and is logged by WaitForCleanUpAsync.
                attempt.Settle();
            }
        });
    }

    /// <summary>
    /// What the host waits for the clean-up with is bounded, and it is
    /// reported when that is what ran out.
    /// </summary>
    private async Task WaitForCleanUpAsync(Task cleaning)
    {
        try
        {
            // Only the wait is bounded: on a timeout the cleaning thread keeps running and still
            // settles the attempt when it ends.
            await cleaning.WaitAsync(_options.AbandonedAddWait).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Log($"removing what the add made takes longer than {_options.AbandonedAddWait.TotalSeconds:0.#} s and goes on in the background");
        }
        catch (Exception failure)
        {
            // A removal failure is logged and not thrown, so giving up on or finishing an add does
            // not fail because its clean-up did.
            Log("removing what the add made failed: " + failure.GetType().Name + ": " + failure.Message);
        }
    }

    /// <summary>
    /// Both lists are read in one call, so queues and ports come from the same moment and one time
    /// limit covers both reads.
    /// </summary>
    private Snapshot ReadSnapshot() => new(_system.ListQueues(), _system.ListPorts());

    /// <summary>
    /// Polls the print queue of <paramref name="entry"/>, until its queue
    /// is there or until <see cref="PrintQueueOptions.FindTimeout"/> has
    /// passed.
    /// </summary>
    private async Task<PrintQueueRecord?> FindAsync(
        PrintQueueJournalEntry entry,
        CancellationToken cancellationToken)
    {
        // Measured with a stopwatch, so changes to the wall clock do not shorten or stretch the
        // search.
        var start = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PrintQueueException? transient = null;
            try
            {
                // A listing that times out surfaces as a ServiceUnavailable outcome, which IsFinal
                // does not count as final, so it is retried on the next poll.
                var (queues, ports) = await CallAsync(
                        "listing the print queues",
                        ReadSnapshot,
                        _options.CallTimeout,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Ports are matched to the entry first, and queues are then matched through those
                // ports and the entry; the first matching queue is returned.
                var portsOfQueue = PrintQueueMatching.PortsOf(ports, entry);
                var matching = PrintQueueMatching.QueuesOf(queues, portsOfQueue, entry);
                if (matching.Count > 0)
                {
                    return matching[0];
                }
            }
            catch (PrintQueueException catchedException) when (!IsFinal(catchedException.Outcome))
            {
                transient = catchedException;
            }

            // Checked after each listing, so at least one listing happens even with a zero
            // FindTimeout; with 10 s and a 1 s interval there are about ten listings, plus the
            // time they take.
            if (start.Elapsed >= _options.FindTimeout)
            {
                // A last listing that failed is reported rather than taken
                // for a missing queue.
                if (transient is not null)
                {
                    throw transient;
                }
                return null;
            }
            // A cancelled token ends the delay with an OperationCanceledException instead of
            // polling on.
            await Task.Delay(_options.PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// What was listed at the very end of a wait that came to nothing: the
    /// counts, and a few ports that are WSD ports or look like Galnevia's.
    /// Never thrown.
    /// </summary>
    private async Task<string> SeenAtTheEndAsync()
    {
        try
        {
            var (queues, ports) = await CallAsync(
                    "listing the print ports",
                    ReadSnapshot,
                    _options.CallTimeout,
                    CancellationToken.None)
                .ConfigureAwait(false);
            // At most three ports are shown, each with at most eight properties and each value cut
            // to 80 characters, so the diagnostic line stays short.
            var theirs = ports
                .Where(port => port.PortMonitor.Contains("WSD", StringComparison.OrdinalIgnoreCase)
                    || PrintQueueMatching.LooksLikeOurs(port))
                .Take(3)
                .Select(port => $"{port.Name} [{string.Join(", ", port.Properties.Take(8)
                    .Select(pair => $"{pair.Key}={Cut(pair.Value)}"))}]")
                .ToList();
            // Begins with "; " so that it can be appended straight to the message of the wait that
            // came to nothing.
            return $"; {queues.Count} queues and {ports.Count} ports are listed" +
                (theirs.Count > 0 ? ", among the ports " + string.Join("; ", theirs) : string.Empty);
        }
        catch (PrintQueueException)
        {
            // A listing that fails or times out yields an empty string, so the caller's message is
            // reported on its own.
            return string.Empty;
        }
    }

    /// <summary>
    /// Writes an entry to the journal; a journal that cannot be written is
    /// reported as a <see cref="PrintQueueException"/>.
    /// </summary>
    private void WriteJournal(PrintQueueJournalEntry entry)
    {
        try
        {
            Journal.Add(entry);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // Access failures map to AccessDenied and other I/O failures to Failed, each with its
            // own code; the message names the journal's path.
            throw new PrintQueueException(
                failure is UnauthorizedAccessException
                    ? PrintQueueOutcome.AccessDenied
                    : PrintQueueOutcome.Failed,
                failure is UnauthorizedAccessException
                    ? unchecked((int)0x80070005)
                    : unchecked((int)0x80004005),
                "the journal of the queues '" + Journal.Path + "' cannot be written: " + failure.Message,
                failure);
        }
    }

    /// <summary>
    /// Marks an entry whose queue Windows made but which nothing in the
    /// system's lists is tied to: it is kept in the journal. A journal that
    /// cannot be written leaves the entry as it is.
    /// </summary>
    private PrintQueueJournalEntry Mark(PrintQueueJournalEntry entry)
    {
        // An entry already marked is not written again, so repeated removals of the same
        // unrecognised entry do no journal writes.
        if (entry.Unrecognised)
        {
            return entry;
        }
        // A copy with the flag set; the entry that was passed in is left as it is.
        var marked = entry with { Unrecognised = true };
        try
        {
            Journal.Add(marked);
            Log($"printer {entry.PrinterUuid:D}: Windows made its queue and no queue or port of it is recognised; its entry is marked and kept");
            return marked;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            Log($"printer {entry.PrinterUuid:D}: its entry cannot be marked in the journal ({failure.Message}); a queue that Windows made for it may be forgotten");
            // The unmarked entry is returned so the caller still holds the state that is in the
            // journal.
            return entry;
        }
    }

    /// <summary>
    /// Takes an entry out of the journal. Best-effort, says what happened
    /// when it could not be done, and answers whether it was.
    /// </summary>
    private bool ClearJournal(PrintQueueJournalEntry entry)
    {
        try
        {
            // Removal is keyed by the printer's id alone.
            Journal.Remove(entry.PrinterUuid);
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // Returns false instead of throwing, so a removal still reports what it removed;
            // Verified adds the failure to its message.
            Log($"printer {entry.PrinterUuid:D} is gone but its entry cannot be taken out of the journal ({failure.Message}); the next clean-up does it");
            return false;
        }
    }

    /// <summary>
    /// A call against the Print Spooler that cannot be allowed to stand
    /// still.
    /// <para>The call goes on a thread of its own, which is given up on and
    /// left there: a call that is stuck inside the provider cannot be
    /// aborted from outside it. The thread is a background thread, so a
    /// stuck call cannot keep the process from exiting.</para>
    /// </summary>
    private T Call<T>(string what, Func<T> work, TimeSpan limit, CancellationToken cancellationToken)
    {
        // Each call gets a thread of its own, so a call that is given up on holds only that
        // thread.
        var running = OwnThread("Galnevia print queue call", work);
        try
        {
            // Blocks the caller; GetResult rethrows the work's own exception unwrapped, and a
            // cancelled token throws while the work thread runs on.
            return running.WaitAsync(limit, cancellationToken).GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            // Only the timeout is turned into a PrintQueueException; the work's own exceptions and
            // cancellation pass through unchanged.
            throw TimedOut(what, limit, running);
        }
    }

    /// <summary>
    /// <see cref="Call{T}"/> for the callers that await.
    /// </summary>
    private async Task<T> CallAsync<T>(
        string what,
        Func<T> work,
        TimeSpan limit,
        CancellationToken cancellationToken)
    {
        var running = OwnThread("Galnevia print queue call", work);
        try
        {
            // Same as Call, except that the caller's thread is freed while it waits.
            return await running.WaitAsync(limit, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw TimedOut(what, limit, running);
        }
    }

    /// <summary>
    /// The continuation reads task.Exception only when the call later faults, which marks that
    /// exception observed for a call that is no longer awaited.
    /// </summary>
    private static PrintQueueException TimedOut(string what, TimeSpan limit, Task running)
    {
        // Observed at once: a call that fails later would otherwise surface
        // as an unobserved task exception.
        _ = running.ContinueWith(
            task => task.Exception,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously);
        // ServiceUnavailable is not among the final outcomes, so loops that meet a timeout try
        // again instead of ending.
        return new PrintQueueException(
            PrintQueueOutcome.ServiceUnavailable,
            PrintQueueOutcomes.FromWin32(0x5B4),
            $"{what} did not answer within {limit.TotalSeconds:0.#} s");
    }

    /// <summary>
    /// A thread of its own per call, so that a call that is given up on
    /// does not hold a thread of the shared pool.
    /// </summary>
    private static Task<T> OwnThread<T>(string name, Func<T> work)
    {
        // Continuations run asynchronously, so an awaiter never resumes on this dedicated thread.
        var done = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                done.SetResult(work());
            }
            catch (Exception failure)
            {
                // Any exception from the work faults the task instead of escaping the thread,
                // which would end the process.
                done.SetException(failure);
            }
        })
        {
            IsBackground = true,
            Name = name
        };
        thread.Start();
        return done.Task;
    }

    /// <summary>
    /// Lets actions use the same thread-per-call path; the value true is only a placeholder result.
    /// </summary>
    private static Task OwnThread(string name, Action work) =>
        OwnThread(name, () =>
        {
            work();
            return true;
        });

    /// <summary>
    /// Any read failure yields Unknown; removal treats Unknown as running and goes on, while
    /// CheckQueues treats it as a list it cannot read.
    /// </summary>
    private SpoolerState SafeSpoolerState()
    {
        try
        {
            return _system.GetSpoolerState();
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            Log("the state of the print spooler cannot be read: " + failure.Message);
            return SpoolerState.Unknown;
        }
    }

    /// <summary>
    /// Null means the answer is not known; Verified only reports a printer that is still remembered
    /// when this is true.
    /// </summary>
    private bool? SafeRemembered(Guid printerUuid)
    {
        try
        {
            return _system.IsPrinterRemembered(printerUuid);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// These outcomes end a removal or a search at once; every other outcome is treated as
    /// transient and tried again after the poll interval.
    /// </summary>
    private static bool IsFinal(PrintQueueOutcome outcome) =>
        outcome is PrintQueueOutcome.Missing or PrintQueueOutcome.AccessDenied or PrintQueueOutcome.Invalid;

    /// <summary>
    /// Used to cut each call's limit to what is left of the whole removal.
    /// </summary>
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    /// <summary>
    /// A value of 100 characters becomes its first 80 followed by "...".
    /// </summary>
    private static string Cut(string text) =>
        text.Length > 80 ? text[..80] + "..." : text;

    /// <summary>
    /// With no log sink in the options, logging does nothing.
    /// </summary>
    private void Log(string line) => _options.Log?.Invoke("print queues: " + line);

    /// <summary>
    /// Removes every queue and port recorded in the journal. Based on the
    /// journal alone. Anything that fails stays in the journal and is tried
    /// again next time.
    /// </summary>
    public PrintQueueCleanupResult CleanUp(CancellationToken cancellationToken = default)
    {
        // Clean-up is refused after dispose, so it never touches the system once the watch has
        // stopped.
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);

        IReadOnlyList<PrintQueueJournalEntry> entries;
        try
        {
            // A journal that cannot be read is reported in the result instead of thrown, with no
            // entries and nothing skipped.
            entries = Journal.Read();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            var message = "the journal of the queues '" + Journal.Path + "' cannot be read: " + failure.Message;
            Log(message);
            return new PrintQueueCleanupResult(Array.Empty<PrintQueueCleanupEntry>(), 0, message);
        }

        var results = new List<PrintQueueCleanupEntry>();
        var skippedWhileAdding = 0;
        // An empty journal returns before the spooler is queried.
        if (entries.Count == 0)
        {
            return new PrintQueueCleanupResult(results, skippedWhileAdding, null);
        }

        // Read once for the whole pass; RemoveEntry reads it again for each entry it handles.
        var spooler = SafeSpoolerState();
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A printer that is held is not removed under its feet; it is
            // counted as skipped.
            if (IsHeld(entry.PrinterUuid))
            {
                skippedWhileAdding++;
                continue;
            }
            // With the spooler stopped or missing, every entry fails without any call to the
            // system and stays in the journal for the next pass.
            var removal = spooler == SpoolerState.Stopped || spooler == SpoolerState.NotInstalled
                ? new PrintQueueRemoval(PrintQueueRemovalOutcome.Failed, 0, 0, false, null,
                    "the print spooler is " + spooler.ToString().ToLowerInvariant())
                : RemoveEntry(entry, nothingMoreIsComing: false, cancellationToken);
            results.Add(new PrintQueueCleanupEntry(entry, removal));
            Log($"clean-up of printer {entry.PrinterUuid:D}: {removal}");
        }

        return new PrintQueueCleanupResult(results, skippedWhileAdding, null);
    }

    /// <summary>
    /// The queue of one journaled printer goes. No entry for the printer
    /// is <c>null</c>.
    /// </summary>
    public PrintQueueRemoval? RemoveJournaled(Guid printerUuid, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);

        // Unlike CleanUp, a journal that cannot be read throws to the caller here.
        var entry = Journal.Read().FirstOrDefault(candidate => candidate.PrinterUuid == printerUuid);
        if (entry is null)
        {
            return null;
        }
        // With nothingMoreIsComing set, an entry that has nothing in the system is verified and
        // cleared even while it is young.
        var removal = RemoveEntry(entry, nothingMoreIsComing: true, cancellationToken);
        Log($"removal of printer {printerUuid:D}: {removal}");
        return removal;
    }

    /// <summary>
    /// Looks at what Windows has and says how it fits together. Removes
    /// nothing. Ports that look like Galnevia's but are tied to no journaled
    /// printer are listed as leaked; <paramref name="includeEverything"/>
    /// adds every queue and port of the system.
    /// </summary>
    public PrintQueueInspection Inspect(bool includeEverything = false)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);

        var spooler = SafeSpoolerState();
        var journal = Journal.Read();
        // A listing that does not answer within CallTimeout throws to the caller; nothing here
        // retries it.
        var (queues, ports) = Call(
            "listing the print queues",
            ReadSnapshot,
            _options.CallTimeout,
            CancellationToken.None);

        // Port names compare case-insensitively, so the same port listed in another case is still
        // claimed.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<PrintQueueInspectionEntry>();
        foreach (var entry in journal)
        {
            var portsOfEntry = PrintQueueMatching.PortsOf(ports, entry);
            foreach (var port in portsOfEntry)
            {
                claimed.Add(port.Name);
            }
            entries.Add(new PrintQueueInspectionEntry(
                entry,
                portsOfEntry,
                PrintQueueMatching.QueuesOf(queues, portsOfEntry, entry),
                IsHeld(entry.PrinterUuid),
                SafeRemembered(entry.PrinterUuid)));
        }

        // A port that looks like one of these but matches no journal entry is counted as leaked; a
        // port matched by any entry is never leaked.
        var leaked = ports
            .Where(port => !claimed.Contains(port.Name) && PrintQueueMatching.LooksLikeOurs(port))
            .ToList();
        // The queues standing on leaked ports are included, so a queue left behind by a forgotten
        // entry can be seen too.
        return new PrintQueueInspection(
            spooler,
            entries,
            leaked,
            PrintQueueMatching.QueuesOn(queues, leaked))
        {
            AllQueues = includeEverything ? queues : null,
            AllPorts = includeEverything ? ports : null
        };
    }

    /// <summary>
    /// Removes one entry's queues and ports. The ports go only once no
    /// queue of the entry is left and the port grace has passed. Every call
    /// against the system is time-limited, and the whole removal is bounded
    /// by <see cref="PrintQueueOptions.RemoveTimeout"/>.
    /// </summary>
    internal PrintQueueRemoval RemoveEntry(
        PrintQueueJournalEntry entry,
        bool nothingMoreIsComing,
        CancellationToken cancellationToken,
        bool windowsMadeIt = false)
    {
        // Measured against RemoveTimeout; it is restarted while waiting for a queue Windows
        // reported making, so that wait does not eat into the removal time.
        var watch = Stopwatch.StartNew();
        // Never restarted, so it bounds the wait for an unseen queue to FindTimeout even while the
        // removal clock keeps being reset.
        var absentFor = Stopwatch.StartNew();

        // Only the names removed by this pass are counted.
        var queuesRemoved = new HashSet<string>(StringComparer.Ordinal);
        var portsRemoved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The removal time at which no queue of the entry was first seen; its ports are removed
        // only once PortGrace has passed since then.
        TimeSpan? emptySince = null;
        // Holds the last failure, which is added to the message when the removal runs out of time.
        var reason = "the system was not asked";
        // Whether any queue or port of the entry appeared in a listing during this pass.
        var shown = false;

        // Every early end is a failure that leaves the entry in the journal.
        PrintQueueRemoval Ended(string message)
        {
            // Windows made the queue and nothing of it was ever seen: the
            // entry is marked and kept.
            if (windowsMadeIt && !shown)
            {
                // Marks only when Windows reported making a queue and none was ever listed, so a
                // later pass can still tell that a queue may have been left.
                Mark(entry);
            }
            return new PrintQueueRemoval(
                PrintQueueRemovalOutcome.Failed,
                queuesRemoved.Count,
                portsRemoved.Count,
                false,
                null,
                message);
        }

        PrintQueueRemoval Unrecognised() =>
            Ended(
                $"Windows made a queue for printer {entry.PrinterUuid:D}, and no queue or port in the lists of the system is tied to it; " +
                "its entry is kept, and a queue of it may be left on this PC (printer list --all shows every queue and port)");

        // What is left of the removal time at the moment of each call, never below zero.
        TimeSpan Left()
        {
            var left = _options.RemoveTimeout - watch.Elapsed;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        // Checked once before the loop; a spooler that stops later shows up as failing calls
        // instead.
        var spooler = SafeSpoolerState();
        if (spooler == SpoolerState.Stopped || spooler == SpoolerState.NotInstalled)
        {
            return Ended("the print spooler is " + spooler.ToString().ToLowerInvariant());
        }

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With RemoveTimeout at 30 s and 12 s gone, 18 s are left, and the listing below is
            // limited to the smaller of CallTimeout and those 18 s; later calls use what is left then.
            var remaining = Left();
            if (remaining <= TimeSpan.Zero)
            {
                return Ended(
                    $"the queue of printer {entry.PrinterUuid:D} is still there after " +
                    $"{_options.RemoveTimeout.TotalSeconds:0.#} s ({reason})");
            }

            Snapshot listing;
            try
            {
                listing = Call(
                    "listing the print queues",
                    ReadSnapshot,
                    Min(_options.CallTimeout, remaining),
                    cancellationToken);
            }
            catch (PrintQueueException failure)
            {
                // Kept as the reason, so a removal that later runs out of time reports why its
                // last listing failed.
                reason = failure.Message;
                if (IsFinal(failure.Outcome))
                {
                    return Ended(reason);
                }
                // Cancellation cuts the wait short, and the loop then throws at its next
                // ThrowIfCancellationRequested.
                cancellationToken.WaitHandle.WaitOne(_options.PollInterval);
                continue;
            }

            var portsForEntry = PrintQueueMatching.PortsOf(listing.Ports, entry);
            var queuesForEntry = PrintQueueMatching.QueuesOf(listing.Queues, portsForEntry, entry);

            // Stays true once set, so queues and ports removed in earlier rounds still count as
            // seen after they are gone.
            shown |= queuesForEntry.Count > 0 || portsForEntry.Count > 0;

            // Nothing of the entry is listed: either all of it was removed or it never appeared.
            if (queuesForEntry.Count == 0 && portsForEntry.Count == 0)
            {
                if (!shown)
                {
                    // Windows made a queue for the printer, but nothing in
                    // the lists of the system is tied to it yet: it is
                    // waited for up to the find timeout.
                    if (windowsMadeIt)
                    {
                        if (absentFor.Elapsed < _options.FindTimeout)
                        {
                            // Keeps RemoveTimeout from running out while the queue that Windows
                            // reported is awaited; absentFor ends that wait.
                            watch.Restart();
                            cancellationToken.WaitHandle.WaitOne(_options.PollInterval);
                            continue;
                        }

                        return Unrecognised();
                    }

                    // A young entry may still get its queue; it is kept.
                    if (!nothingMoreIsComing)
                    {
                        // An entry already marked, with nothing listed, still fails and is kept,
                        // so the possibly unseen queue is not forgotten.
                        if (entry.Unrecognised)
                        {
                            return Unrecognised();
                        }

                        // For a LateQueueWindow of 60 s, an entry 40 s old is kept as Pending,
                        // while one 90 s old falls through and is cleared.
                        if (IsYoung(entry, out var age))
                        {
                            return new PrintQueueRemoval(
                                PrintQueueRemovalOutcome.Pending,
                                0,
                                0,
                                false,
                                null,
                                $"nothing of printer {entry.PrinterUuid:D} is in the system yet and its entry is only {age.TotalSeconds:0} s old; it is kept");
                        }
                    }
                }
                // Reached when everything seen has been removed, or when nothing ever appeared and
                // no later queue is awaited.
                return Verified(entry, queuesRemoved.Count, portsRemoved.Count);
            }

            foreach (var queue in queuesForEntry)
            {
                // A queue that holds jobs, or is already being deleted, has
                // its jobs removed first.
                if (queue.JobCount > 0 || queue.IsPendingDeletion)
                {
                    // A failing flush is only logged, and removing the queue is still tried.
                    var flush = Try(() => _system.RemoveJobs(queue), "removing the jobs of the queue", Left(), cancellationToken);
                    if (!flush.Succeeded)
                    {
                        Log($"the jobs of the queue of printer {entry.PrinterUuid:D} could not be removed: {flush.Message}");
                    }
                }
                var result = Try(() => _system.RemoveQueue(queue), "removing the print queue", Left(), cancellationToken);
                if (result.Succeeded)
                {
                    // The system key is preferred over the name, so two queues with the same name
                    // still count separately.
                    queuesRemoved.Add(queue.SystemKey ?? queue.Name);
                }
                else
                {
                    // A transient failure keeps the loop going; the queue is listed again and
                    // retried in the next round.
                    reason = result.Message;
                    if (IsFinal(result.Outcome))
                    {
                        return Ended(reason);
                    }
                }
            }

            // The port goes only once the queues that referenced it are
            // gone.
            if (queuesForEntry.Count == 0)
            {
                // A port without its queue on a young entry may belong to
                // an add that is still going on in Windows.
                if (!nothingMoreIsComing && queuesRemoved.Count == 0 && portsRemoved.Count == 0
                    && IsYoung(entry, out var age))
                {
                    return new PrintQueueRemoval(
                        PrintQueueRemovalOutcome.Pending,
                        0,
                        0,
                        false,
                        null,
                        $"the port of printer {entry.PrinterUuid:D} is in the system and its queue is not, and its entry is only " +
                        $"{age.TotalSeconds:0} s old: the add may still be going on in Windows; it is kept");
                }
                // Set only on the first empty round; with a PortGrace of 5 s and the queue first
                // missing at 3 s, the ports go in the first round at or after 8 s.
                emptySince ??= watch.Elapsed;
                if (watch.Elapsed - emptySince.Value >= _options.PortGrace)
                {
                    foreach (var port in portsForEntry)
                    {
                        var gone = Try(() => _system.RemovePort(port), "removing the print port", Left(), cancellationToken);
                        if (gone.Succeeded)
                        {
                            portsRemoved.Add(port.Name);
                        }
                        else
                        {
                            reason = gone.Message;
                            if (IsFinal(gone.Outcome))
                            {
                                return Ended(reason);
                            }
                        }
                    }
                }
            }
            else
            {
                // A queue seen again restarts the grace period from its next absence.
                emptySince = null;
            }

            // Cancellation wakes this wait early, and the next round then throws.
            cancellationToken.WaitHandle.WaitOne(_options.PollInterval);
        }
    }

    /// <summary>
    /// Nothing is left: report what was removed and take the entry out of
    /// the journal.
    /// </summary>
    private PrintQueueRemoval Verified(PrintQueueJournalEntry entry, int queuesRemoved, int portsRemoved)
    {
        // The journal is cleared first, so the entry is gone even if the remembered-printer check
        // fails.
        var cleared = ClearJournal(entry);

        // A printer Windows still remembers is reported, not cleared.
        var recordLeft = SafeRemembered(entry.PrinterUuid);
        if (recordLeft == true)
        {
            Log($"printer {entry.PrinterUuid:D} is removed, but Windows still remembers it " +
                "in the store of the Device Association Service; it may be brought back");
        }

        // Anything removed during this pass gives Removed; nothing gives Nothing.
        var removed = queuesRemoved + portsRemoved > 0;
        var message = removed
            ? $"removed {queuesRemoved} queue(s) and {portsRemoved} port(s) of printer {entry.PrinterUuid:D}"
            : $"nothing of printer {entry.PrinterUuid:D} was in the system";
        // An unrecognised entry with nothing removed may stand for a queue that no longer matches
        // anything, which the message says.
        if (!removed && entry.Unrecognised)
        {
            message += "; Windows had made a queue for it that nothing tied to it, so a queue may be left " +
                "that the host does not know any more";
        }

        return new PrintQueueRemoval(
            removed
                ? PrintQueueRemovalOutcome.Removed
                : PrintQueueRemovalOutcome.AlreadyGone,
            queuesRemoved,
            portsRemoved,
            cleared,
            recordLeft,
            cleared ? message : message + "; its entry could not be taken out of the journal");
    }

    /// <summary>
    /// One removal call, limited by the call timeout and by what is left of
    /// the whole removal's time.
    /// </summary>
    private PrintQueueResult Try(
        Func<PrintQueueResult> work,
        string what,
        TimeSpan remaining,
        CancellationToken cancellationToken)
    {
        try
        {
            // Timeouts and failures reported by the system come back as failure results, so the
            // removal loop decides how to go on; cancellation still throws.
            return Call(what, work, Min(_options.CallTimeout, remaining), cancellationToken);
        }
        catch (PrintQueueException failure)
        {
            return new PrintQueueResult(failure.Outcome, failure.Code, failure.Message);
        }
        catch (ArgumentException failure)
        {
            // An argument error from the system call is reported as a plain failure result instead
            // of ending the removal.
            return PrintQueueResult.FromCode(unchecked((int)0x80004005), what, failure.Message);
        }
    }

    private bool IsYoung(PrintQueueJournalEntry entry, out TimeSpan age)
    {
        // A negative age, as when the clock went back, counts as young.
        age = _time.GetUtcNow() - entry.AddedAt;
        return age < _options.LateQueueWindow;
    }

    private void Hold(Guid printerUuid)
    {
        lock (_heldGate)
        {
            // Overwrites any queue tracked for the printer with a placeholder, marking an add in
            // progress again.
            _held[printerUuid] = null;
        }
    }

    private void Unhold(Guid printerUuid)
    {
        lock (_heldGate)
        {
            // Only a placeholder is removed, so a queue that the add tracked stays held after the
            // add settles.
            if (_held.TryGetValue(printerUuid, out var queue) && queue is null)
            {
                _held.Remove(printerUuid);
            }
        }
    }

    private bool IsHeld(Guid printerUuid)
    {
        lock (_heldGate)
        {
            // True for both a placeholder and a tracked queue, so CleanUp skips a printer in
            // either state.
            return _held.ContainsKey(printerUuid);
        }
    }

    private void Track(PrintQueue queue)
    {
        lock (_heldGate)
        {
            // Replaces the placeholder with the queue, which makes it part of the watch's checks.
            _held[queue.PrinterUuid] = queue;
        }
        StartWatch();
    }

    internal void Release(PrintQueue queue)
    {
        lock (_heldGate)
        {
            // Only the stored instance is removed, so releasing an old queue does not drop a newer
            // one for the same printer.
            if (_held.TryGetValue(queue.PrinterUuid, out var held) && ReferenceEquals(held, queue))
            {
                _held.Remove(queue.PrinterUuid);
            }
        }
    }

    private void StartWatch()
    {
        // An infinite WatchInterval turns the watch off, and held queues are then never checked in
        // the background.
        if (_options.WatchInterval == Timeout.InfiniteTimeSpan)
        {
            return;
        }

        // The watch thread is made at most once.
        lock (_watchStartGate)
        {
            // No thread is started after dispose, since the watch loop would only wait on a token
            // that is already cancelled.
            if (_watchThread is not null || Volatile.Read(in _disposed) != 0)
            {
                return;
            }

            _watchThread = new Thread(WatchLoop)
            {
                IsBackground = true,
                Name = "Galnevia print queue watch"
            };
            _watchThread.Start();
        }
    }

    private void JoinWatch()
    {
        Thread? thread;
        lock (_watchStartGate)
        {
            thread = _watchThread;
        }
        if (thread is not null && !ReferenceEquals(thread, Thread.CurrentThread))
        {
            // Bounded to three seconds; the thread is a background thread, so one that is still
            // busy cannot keep the process alive.
            thread.Join(TimeSpan.FromSeconds(3));
        }
    }

    private void WatchLoop()
    {
        var stopping = _disposing.Token;
        // WaitOne returns true once disposing is cancelled, which ends the loop; otherwise each
        // round waits one full WatchInterval first.
        while (!stopping.WaitHandle.WaitOne(_options.WatchInterval))
        {
            try
            {
                CheckQueues();
            }
            catch (Exception failure)
            {
                // An unhandled exception on a background thread would end
                // the process.
                Log("looking at the queues failed: " + failure.GetType().Name + ": " + failure.Message);
            }
        }
    }

    /// <summary>
    /// Reports each held queue that is gone, once it was missed
    /// <see cref="PrintQueueOptions.LossObservations"/> times in a row.
    /// </summary>
    internal void CheckQueues()
    {
        // One look at the queues at a time.
        lock (_checkGate)
        {
            List<PrintQueue> held;
            lock (_heldGate)
            {
                // Copied under the map's lock and worked on outside it, so a slow listing does not
                // block Hold, Track or Release; queues being removed are left out.
                held = _held.Values.OfType<PrintQueue>().Where(queue => !queue.IsRemoving).ToList();
            }
            if (held.Count == 0)
            {
                return;
            }

            var spooler = SafeSpoolerState();
            IReadOnlyList<PrintQueueRecord>? queues = null;
            var readFailure = "the print queues cannot be listed";
            // Unknown also skips the listing, so a spooler whose state cannot be read counts as a
            // miss for every held queue.
            if (spooler is not (SpoolerState.Stopped or SpoolerState.NotInstalled or SpoolerState.Unknown))
            {
                try
                {
                    // Only queues are listed, and a held queue counts as present when some queue
                    // stands on its port name, compared case-insensitively.
                    queues = Call(
                        "listing the print queues",
                        _system.ListQueues,
                        _options.CallTimeout,
                        CancellationToken.None);
                }
                catch (PrintQueueException failure)
                {
                    readFailure = failure.Message;
                }
            }

            foreach (var queue in held)
            {
                // A stopped spooler comes first, then a list that could not be read, then a queue
                // whose port is no longer listed; a present queue gives no loss.
                PrintQueueLoss? loss = spooler is SpoolerState.Stopped or SpoolerState.NotInstalled
                    ? new PrintQueueLoss(
                        PrintQueueLossKind.SpoolerStopped,
                        "the print spooler is " + spooler.ToString().ToLowerInvariant())
                    : queues is null
                        ? new PrintQueueLoss(PrintQueueLossKind.SystemUnavailable, readFailure)
                        : queues.Any(record =>
                                string.Equals(record.PortName, queue.PortName, StringComparison.OrdinalIgnoreCase))
                            ? null
                            : new PrintQueueLoss(
                                PrintQueueLossKind.QueueRemoved,
                                $"the print queue '{queue.QueueName}' is not among the queues of this PC any more");

                if (loss is null)
                {
                    // Any round in which the queue is present starts the count of misses again
                    // from zero.
                    queue.Misses = 0;
                    continue;
                }
                queue.Misses++;
                // Raised once when the count reaches LossObservations: with 3, the first two
                // misses pass silently, the third raises, and later misses do not raise again
                // until the count is reset.
                if (queue.Misses != _options.LossObservations)
                {
                    continue;
                }

                Log($"the queue of printer {queue.PrinterUuid:D} is lost: {loss.Value.Message}");
                try
                {
                    // A failing handler is logged, so it neither ends the round for the other
                    // queues nor the watch thread.
                    queue.RaiseLost(loss.Value);
                }
                catch (Exception failure)
                {
                    Log($"a handler of the loss of the queue of printer {queue.PrinterUuid:D} failed: " + failure.GetType().Name + ": " + failure.Message);
                }
            }
        }
    }

    /// <summary>
    /// Pairs the two lists read by ReadSnapshot, so callers can deconstruct them in one step.
    /// </summary>
    private readonly record struct Snapshot(IReadOnlyList<PrintQueueRecord> Queues, IReadOnlyList<PrintPortRecord> Ports);

    /// <summary>
    /// What one add is waiting for. The add's own thread and the request
    /// that asked for it, which may have given up, settle whether it starts
    /// with one atomic transition; a party that lost the race does not act.
    /// </summary>
    private sealed class AddAttempt(Guid printerUuid, Action? settled, Action<string> log, Action release)
    {
        /// <summary>
        /// Waiting moves to InWindows through TryStart or to CalledOff through TryAbandon; both use
        /// a compare-exchange from Waiting, so only one of them wins.
        /// </summary>
        private const int Waiting = 0;
        private const int InWindows = 1;
        private const int CalledOff = 2;

        private readonly Action? _onSettled = settled;
        private readonly Action<string> _log = log;
        private readonly Action _release = release;
        private int _progress = Waiting;
        /// <summary>
        /// Set to one by CleaningUp and never reset.
        /// </summary>
        private int _cleaning;
        private int _settled;

        public Guid PrinterUuid { get; } = printerUuid;

        public PrintQueueJournalEntry? Entry { get; set; }

        public bool WasCalledOff => Volatile.Read(in _progress) == CalledOff;

        /// <summary>
        /// True only between CleaningUp and Settle; once settled, the catch in AddQueueAsync would
        /// call Settle again, and that call does nothing.
        /// </summary>
        public bool IsCleaningUp => Volatile.Read(in _cleaning) != 0 &&
                                    Volatile.Read(in _settled) == 0;

        /// <summary>
        /// Called by the starter right before it asks Windows; false when a
        /// give-up got there first.
        /// </summary>
        public bool TryStart() =>
            Interlocked.CompareExchange(ref _progress, InWindows, Waiting) == Waiting;

        /// <summary>The request gave up; true while the add had not
        /// started.</summary>
        public bool TryAbandon() =>
            Interlocked.CompareExchange(ref _progress, CalledOff, Waiting) is Waiting or CalledOff;

        /// <summary>
        /// Removal of what the add left behind is under way.
        /// </summary>
        public void CleaningUp() => Volatile.Write(ref _cleaning, 1);

        /// <summary>
        /// Settles the add once: the hold is let go and the caller's
        /// <i>settled</i> cue is called; a failing cue is logged.
        /// </summary>
        public void Settle()
        {
            // The exchange lets only the first caller through, so the hold is released and the cue
            // invoked at most once, whichever thread settles first.
            if (Interlocked.Exchange(ref _settled, 1) != 0)
            {
                return;
            }
            // The hold is let go before the cue runs, so a caller that reacts to the cue already
            // sees the printer as no longer held.
            _release();
            try
            {
                _onSettled?.Invoke();
            }
            catch (Exception failure)
            {
                // A failing cue is only logged, so it cannot fail the thread that settled the
                // attempt.
                _log($"the call back after printer {PrinterUuid:D} was settled failed: {failure.GetType().Name}: {failure.Message}");
            }
        }
    }
}
