/*
 * Admits copies under one lock and starts the transmission thread lazily. Run takes each copy once
 * the queue is non-empty and the scope's activity gate is open. SendJob streams a begin message,
 * data chunks and an end message through SendMessage, where flow control, pacing and the stall
 * check all live. OnDelivered, OnResult, PrinterRemoved, Wake and Dispose change state under the
 * same monitor and pulse it, which is what ends every wait. When WaitLocked finds chunks
 * unconfirmed past the progress timeout it sets _tripped, every wait loop then exits, and Run
 * hands off to RunTrip. Every spool file leaves through Release, which disposes each file once.
 */
using System.Buffers;
using System.Security.Cryptography;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Sends one client's spooled printed copies to the printers that client declared and counts the result the client
/// reports for each copy.
///
/// Nothing is transmitted when a copy is printed.  The host spools it, admits it to the session's queue, and a thread
/// sends it toward the client in bounded chunks.  At most four chunks are outstanding, and only one until the first
/// delivery is confirmed.  Sending is gated on client activity and paced to the configured bytes per second.
///
/// <para>
/// If outstanding data goes unconfirmed for the bulk progress timeout, the watchdog trips and the client's printers are
/// stopped.  If the data is still unconfirmed after the bulk abandon timeout, the session is abandoned.
/// </para>
///
/// <para>
/// Closing a printer removes every copy queued for it and cancels the copy in transmission.  Every spool file is
/// released on every path out of this class.
/// </para>
/// </summary>
internal sealed class PrintService : IDisposable
{
    /// <summary>Chunks transmitted but not yet confirmed at once, after the channel has confirmed a delivery.</summary>
    private const int MaxOutstanding = 4;

    /// <summary>Copies accepted and not yet sent.</summary>
    private const int MaxQueuedJobs = 32;

    private readonly DeviceScope _scope;
    /// <summary>
    /// The single monitor guarding all mutable state below and the only object waiters sleep on, so
    /// any change that could end a wait must pulse it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<PendingJob> _jobs = new();
    /// <summary>
    /// Passed with every bulk send and compared by reference in OnDelivered, so confirmations for
    /// chunks sent by any other instance are ignored.
    /// </summary>
    private readonly object _tag = new();
    private Thread? _thread;
    /// <summary>
    /// The copy SendJob is working on; OnResult and PrinterRemoved reach it only through this
    /// field, and Run clears it after each copy.
    /// </summary>
    private PendingJob? _current;
    /// <summary>
    /// Chunks handed to the channel and not yet confirmed: raised in SendMessage before the send,
    /// lowered on delivery or on a failed send, never below zero.
    /// </summary>
    private int _outstanding;
    /// <summary>
    /// Timestamp of the last confirmation, or of the send that took _outstanding from zero to one;
    /// the stall is measured from here.
    /// </summary>
    private long _lastProgress;
    /// <summary>
    /// Earliest timestamp at which the next message may go, pushed forward by Pace after each
    /// chunk.
    /// </summary>
    private long _paceUntil;
    private bool _stopped;
    /// <summary>
    /// Set only by WaitLocked; once set, every send and wait stops and Run moves on to RunTrip.
    /// </summary>
    private bool _tripped;
    /// <summary>
    /// Makes TakeTrip report a trip exactly once, so RunTrip runs at most once.
    /// </summary>
    private bool _tripReported;
    /// <summary>
    /// Set by the first delivery and never cleared; it lifts the outstanding cap from one to
    /// MaxOutstanding.
    /// </summary>
    private bool _channelProven;
    private uint _lastJobId;

    public PrintService(DeviceScope scope)
    {
        _scope = scope;
    }

    /// <summary>The correlation threaded through transmission so a confirmation returns to this client alone.</summary>
    public object DeliveryTag => _tag;

    public bool IsStopped
    {
        get { lock (_gate) return _stopped || _tripped; }
    }

    private DeviceCounters Counters => _scope.Counters;

    private DeviceRedirectorOptions Options => _scope.Options;

    /// <summary>
    /// Accepts one printed copy.  The spool file is removed every path out of this class.  A copy that cannot be
    /// queued, because the service has stopped, its printer has gone away or the queue is full, is removed now.
    /// </summary>
    public void Enqueue(SpooledPrintJob spooled, PrinterRelay printer)
    {
        // Counted before the admission decision, so every copy offered shows as spooled and then
        // as aborted or as a later outcome.
        DeviceCounters.Add(ref Counters.JobsSpooled);

        var accepted = false;
        lock (_gate)
        {
            if (!_stopped && !_tripped && !printer.IsRetired && _jobs.Count < MaxQueuedJobs)
            {
                // Identifiers wrap: after uint.MaxValue the increment yields zero, which is
                // skipped, so the next copy is sent as 1.
                _lastJobId++;
                if (_lastJobId == 0)
                    _lastJobId = 1;

                _jobs.Enqueue(new PendingJob(_lastJobId, printer, spooled));
                // The thread starts with the first accepted copy and is reused; once Run ends it
                // sets _stopped, so no copy is admitted and no new thread starts.
                _thread ??= StartThread();
                Monitor.PulseAll(_gate);
                accepted = true;
            }
        }

        if (!accepted)
        {
            DeviceCounters.Add(ref Counters.JobsAborted);
            // Released outside the lock, so deleting the file never holds up the other callers.
            Release(spooled);
        }
    }

    /// <summary>Called when client traffic arrives, so waits on the activity gate check it again.</summary>
    public void Wake()
    {
        // Gate opening has no signal of its own; this pulse makes Run and SendMessage re-read
        // _scope.GateOpen.
        lock (_gate) Monitor.PulseAll(_gate);
    }

    /// <summary>
    /// Records the client's answer for the copy the host sent under this identifier, and wakes the transmission thread.
    /// A result for any copy other than the current one counts as unknown.
    /// </summary>
    public void OnResult(PrintJobResultMessage result)
    {
        lock (_gate)
        {
            // A result that arrives after AwaitResult has given up, or for an earlier copy, does
            // not match and falls through to the unknown count.
            if (_current is { } pending && pending.JobId == result.JobId)
            {
                // The first answer wins. A set Result also makes SendMessage refuse further
                // chunks, so an answer mid-transmission stops the copy.
                pending.Result ??= result.Status;
                Monitor.PulseAll(_gate);
                return;
            }
        }

        DeviceCounters.Add(ref Counters.ResultsUnknown);
    }

    /// <summary>The transport delivered a chunk the host sent while printing this client's spool file.</summary>
    public void OnDelivered(object tag)
    {
        if (!ReferenceEquals(tag, _tag))
            return;

        DeviceCounters.Add(ref Counters.DeliveryReports);

        lock (_gate)
        {
            // Guards the count against more confirmations than sends.
            if (_outstanding > 0)
                _outstanding--;

            _channelProven = true;
            // Any confirmation restarts the stall clock, even while other chunks remain
            // outstanding.
            _lastProgress = _scope.Time.GetTimestamp();
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Closes every copy aimed at a printer the device scope is about to close.  A copy already in transmission stops at
    /// the next point every copy stops, and its result is not waited for.
    /// </summary>
    public void PrinterRemoved(PrinterRelay printer)
    {
        var removed = new List<SpooledPrintJob>();

        lock (_gate)
        {
            // Queue offers no removal, so it is rebuilt with the surviving copies in their
            // original order.
            var kept = new Queue<PendingJob>();
            while (_jobs.TryDequeue(out var job))
            {
                if (ReferenceEquals(job.Printer, printer))
                    removed.Add(job.Spooled);
                else
                    kept.Enqueue(job);
            }

            foreach (var job in kept)
                _jobs.Enqueue(job);

            // The current copy is only flagged; SendJob, SendMessage and AwaitResult each check
            // Cancelled at their next turn.
            if (_current is { } current && ReferenceEquals(current.Printer, printer))
                current.Cancelled = true;

            Monitor.PulseAll(_gate);
        }

        foreach (var spooled in removed)
        {
            DeviceCounters.Add(ref Counters.JobsCancelled);
            Release(spooled);
        }
    }

    public void Dispose()
    {
        Thread? thread;
        lock (_gate)
        {
            // After this, Enqueue refuses copies and every wait loop exits.
            _stopped = true;
            thread = _thread;
            Monitor.PulseAll(_gate);
        }

        // The join is bounded to three seconds and skipped when Dispose runs on the transmission
        // thread itself; copies still queued are then released here, and Run's finally releases
        // any left.
        if (thread is not null && !ReferenceEquals(thread, Thread.CurrentThread) && thread.IsAlive)
            thread.Join(TimeSpan.FromSeconds(3));

        ReleaseQueued();
    }

    private Thread StartThread()
    {
        // A background thread, so it never keeps the process alive.
        var thread = new Thread(Run) { IsBackground = true, Name = "Galnevia print jobs" };
        thread.Start();
        return thread;
    }

    // -- transmission -------------------------------------------------------

    /// <summary>
    /// Takes copies in the order they were printed and sends each one, until the service stops or the watchdog trips.
    /// </summary>
    private void Run()
    {
        try
        {
            while (true)
            {
                PendingJob job;
                lock (_gate)
                {
                    // Waits until there is a copy and the activity gate is open, or until the
                    // service stops or trips.
                    while (!_stopped && !_tripped && !(_jobs.Count > 0 && _scope.GateOpen))
                        Monitor.Wait(_gate);

                    // Copies still queued when this returns are released by the outer finally.
                    if (_stopped || _tripped)
                        return;

                    job = _jobs.Dequeue();
                    // Set in the same lock as the dequeue, so PrinterRemoved always finds a copy
                    // either in the queue or as current.
                    _current = job;
                }

                try
                {
                    SendJob(job);
                }
                catch (Exception ex)
                {
                    // An exception from one copy is counted and logged, and the loop carries on
                    // with the next.
                    DeviceCounters.Add(ref Counters.JobsAborted);
                    _scope.Logger.LogWarning(ex, "Print job {JobId} could not be sent", job.JobId);
                }
                finally
                {
                    // Cleared before the file is released, so a late OnResult can no longer match
                    // this copy.
                    lock (_gate) _current = null;
                    Release(job.Spooled);
                }

                // A trip is handled only between copies, after the current one has been released.
                if (TakeTrip())
                    break;
            }

            // Reached only through the break; the stop path returns from inside the lock and skips
            // it.
            RunTrip();
        }
        finally
        {
            // Set on every exit, trip included, so Enqueue refuses copies once no thread is left
            // to send them.
            lock (_gate) _stopped = true;
            ReleaseQueued();
        }
    }

    private bool TakeTrip()
    {
        lock (_gate)
        {
            if (!_tripped || _tripReported)
                return false;

            _tripReported = true;
            return true;
        }
    }

    // -- watchdog -----------------------------------------------------------

    /// <summary>Stops the printers after bytes go unconfirmed and abandons the session if they stay unconfirmed.</summary>
    private void RunTrip()
    {
        // Printers are stopped and queued copies released first; the thread then waits up to
        // BulkAbandonTimeout, counted from here, for the outstanding chunks to be confirmed.
        DeviceCounters.Add(ref Counters.WatchdogTrips);
        _scope.Logger.LogWarning(
            "The client of session {SessionId} acknowledges no print data: its printers are closed",
            _scope.SessionId);

        _scope.Owner.OnPrintingStalled(_scope);
        ReleaseQueued();

        var started = _scope.Time.GetTimestamp();
        lock (_gate)
        {
            while (!_stopped && _outstanding > 0)
            {
                // For example, with a 30 s abandon timeout and 12 s elapsed, the wait is at most
                // 18 s; each delivery pulse wakes it early to recheck _outstanding.
                var remaining = Options.BulkAbandonTimeout - _scope.Time.GetElapsedTime(started);
                if (remaining <= TimeSpan.Zero)
                    break;

                Monitor.Wait(_gate, remaining);
            }

            // Disposal or full confirmation ends the watchdog without abandoning the session.
            if (_stopped || _outstanding == 0)
                return;
        }

        DeviceCounters.Add(ref Counters.WatchdogEnds);
        _scope.Logger.LogError(
            "The client of session {SessionId} has still not acknowledged the print data it was sent: the session ends",
            _scope.SessionId);

        _scope.Owner.OnPrintingAbandoned(_scope);
    }

    private void SendJob(PendingJob job)
    {
        var printer = job.Printer;
        // A copy cancelled before its first byte sends no begin message at all.
        if (job.Cancelled || printer.IsRetired)
        {
            DeviceCounters.Add(ref Counters.JobsCancelled);
            return;
        }

        FileStream stream;
        long length;
        try
        {
            // The sharing flags let other holders keep writing or deleting the file while it is
            // read.
            stream = new FileStream(
                job.Spooled.SpoolFilePath,
                new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.Read | FileShare.Write | FileShare.Delete,
                    Options = FileOptions.SequentialScan,
                });
            // The length is read once and declared in both the begin and end messages; if the file
            // then shrinks, ReadExactly throws and the copy ends as unreadable.
            length = stream.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DeviceCounters.Add(ref Counters.JobsAborted);
            _scope.Logger.LogWarning(ex, "The spool file of print job {JobId} cannot be read", job.JobId);
            return;
        }

        using (stream)
        {
            // Empty and oversized files are refused before the begin message, so the client never
            // learns of them.
            if (length < 1 || length > Options.MaxPrintJobBytes)
            {
                DeviceCounters.Add(ref Counters.JobsAborted);
                _scope.Logger.LogWarning(
                    "Print job {JobId} is {Length} bytes and is not sent",
                    job.JobId,
                    length);
                return;
            }

            // For example, 5 copies against an offer of 3 sends 3, 0 copies sends 1, and no offer
            // sends 1; 9999 is the upper bound.
            var maxCopies = Math.Clamp(job.Spooled.Copies, 1, Math.Min(9999, (int)(printer.Offer?.MaxCopies ?? 1)));

            var begin = new PrintJobBeginMessage(
                job.JobId,
                printer.RedirectId,
                PrintJobFormat.Pdf,
                PrintJobFlags.None,
                (ushort)maxCopies,
                DeviceText.ForMessage(job.Spooled.Title),
                (ulong)length,
                Settings(job));

            if (!SendMessage(job, SessionMessageCodec.ToArray(begin)))
            {
                CountEnd(job);
                return;
            }

            // The header is written into the first 13 bytes of the same buffer as the data, so
            // each chunk goes out in one send without copying.
            const int DataHeaderSize = 13;
            const int ChunkSize = 16384;

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = ArrayPool<byte>.Shared.Rent(DataHeaderSize + ChunkSize);
            try
            {
                long sent = 0;
                while (sent < length)
                {
                    // For example, a 40000-byte file goes as chunks of 16384, 16384 and 7232 bytes
                    // at offsets 0, 16384 and 32768.
                    var count = (int)Math.Min(ChunkSize, length - sent);
                    var data = buffer.AsSpan(DataHeaderSize, count);
                    try
                    {
                        stream.ReadExactly(data);
                    }
                    catch (EndOfStreamException)
                    {
                        DeviceCounters.Add(ref Counters.JobsAborted);
                        // Reports how many bytes were actually sent; the copy is not awaited
                        // afterwards.
                        SendMessage(job, SessionMessageCodec.ToArray(new PrintJobEndMessage(
                            job.JobId,
                            PrintJobEndStatus.SpoolerError,
                            (ulong)sent,
                            new byte[32])));
                        return;
                    }

                    // The hash covers only the chunk data, never the headers.
                    hasher.AppendData(data);

                    new PrintJobDataHeader(job.JobId, (ulong)sent).Write(buffer);
                    if (!SendMessage(job, buffer.AsSpan(0, DataHeaderSize + count)))
                    {
                        CountEnd(job);
                        return;
                    }

                    sent += count;
                    DeviceCounters.Add(ref Counters.PrintChunksSent);
                    DeviceCounters.Add(ref Counters.PrintBytesSent, count);
                    // Paced after each successful chunk only, so a refused send pushes no later
                    // deadline.
                    Pace(count);
                }

                // The end message carries the declared length and the SHA-256 of all the data,
                // letting the client check what it received.
                var end = new PrintJobEndMessage(
                    job.JobId,
                    PrintJobEndStatus.Complete,
                    (ulong)length,
                    hasher.GetHashAndReset());

                if (!SendMessage(job, SessionMessageCodec.ToArray(end)))
                {
                    CountEnd(job);
                    return;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        // Counts copies whose end message went out; the final outcome comes from AwaitResult.
        DeviceCounters.Add(ref Counters.JobsSent);

        AwaitResult(job);
    }

    /// <summary>The job's printer settings, or none when the declared settings block cannot be read.</summary>
    private static byte[] Settings(PendingJob job)
    {
        try
        {
            // An ArgumentException while reading the declared block sends the copy with no
            // settings instead of failing it.
            return job.Spooled.Settings.ToArray();
        }
        catch (ArgumentException)
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>Waits, within the print result timeout, for the client's answer for a copy whose bytes have been sent.</summary>
    private void AwaitResult(PendingJob job)
    {
        PrintJobResultStatus? result;
        lock (_gate)
        {
            var started = _scope.Time.GetTimestamp();
            // WaitLocked can set _tripped while chunks are still unconfirmed; stop, trip or
            // cancellation leave without counting an outcome.
            while (job.Result is null && !_stopped && !_tripped && !job.Cancelled)
            {
                var remaining = Options.PrintResultTimeout - _scope.Time.GetElapsedTime(started);
                if (remaining <= TimeSpan.Zero)
                {
                    // Timing out counts only the timeout; a result that arrives later counts as
                    // unknown.
                    DeviceCounters.Add(ref Counters.ResultTimeouts);
                    return;
                }

                WaitLocked(remaining);
            }

            result = job.Result;
        }

        if (result is { } status)
        {
            switch (status)
            {
                case PrintJobResultStatus.Printed:
                    DeviceCounters.Add(ref Counters.JobsPrinted);
                    break;

                case PrintJobResultStatus.Cancelled:
                    DeviceCounters.Add(ref Counters.JobsCancelled);
                    break;

                default:
                    DeviceCounters.Add(ref Counters.JobsFailed);
                    break;
            }
        }
    }

    /// <summary>
    /// Counts a copy whose transmission ended early: as cancelled when the client has already answered or the copy
    /// was cancelled, otherwise as aborted.
    /// </summary>
    private void CountEnd(PendingJob job)
    {
        bool answered;
        lock (_gate) answered = job.Result is not null || job.Cancelled;

        if (answered)
            DeviceCounters.Add(ref Counters.JobsCancelled);
        else
            DeviceCounters.Add(ref Counters.JobsAborted);
    }

    /// <summary>
    /// Waits for the activity gate, an outstanding slot and the print rate's pace, then sends the chunk.  Returning
    /// false means the job could not be sent: the thread is stopping, the watchdog tripped, its printer went away, it
    /// was cancelled or answered, or the chunk could not be sent.
    /// </summary>
    private bool SendMessage(PendingJob job, ReadOnlySpan<byte> message)
    {
        lock (_gate)
        {
            while (true)
            {
                // Rechecked on every turn, because any wait below may have changed these.
                if (_stopped || _tripped || job.Cancelled || job.Result is not null || job.Printer.IsRetired)
                    return false;

                var now = _scope.Time.GetTimestamp();

                if (!_scope.GateOpen)
                {
                    // With nothing outstanding this waits indefinitely for a pulse; otherwise
                    // WaitLocked bounds it by the stall time left.
                    WaitLocked();
                    continue;
                }

                // Until a delivery has been confirmed, only one chunk is outstanding.
                if (_outstanding >= (_channelProven ? MaxOutstanding : 1))
                {
                    WaitLocked();
                    continue;
                }

                if (now < _paceUntil)
                {
                    // Converts the timestamp gap to TimeSpan ticks and adds one to round up. For
                    // example, at 1e9 timestamps per second a gap of 5000000 waits 50001 ticks,
                    // just over 5 ms.
                    WaitLocked(TimeSpan.FromTicks((long)((_paceUntil - now) * ((double)TimeSpan.TicksPerSecond / _scope.Time.TimestampFrequency)) + 1));
                    continue;
                }

                _outstanding++;
                // The stall clock starts at the first outstanding chunk, so idle time before
                // sending never counts as a stall.
                if (_outstanding == 1)
                    _lastProgress = now;

                DeviceCounters.Raise(ref Counters.MaxOutstanding, _outstanding);
                break;
            }
        }

        // Sent outside the lock, so OnDelivered and other callers are not held up by the channel.
        if (_scope.Channel.SendBulk(_scope.SessionId, message, _tag))
            return true;

        lock (_gate)
            _outstanding--;

        return false;
    }

    private void Pace(int bytes)
    {
        lock (_gate)
        {
            var now = _scope.Time.GetTimestamp();
            // For example, 16384 bytes at 65536 bytes per second add a quarter second; taking the
            // later of now and _paceUntil stops idle time from building up credit for a faster
            // burst.
            var interval = (long)(bytes * (double)_scope.Time.TimestampFrequency / Options.PrintRateBytesPerSecond);
            _paceUntil = Math.Max(now, _paceUntil) + interval;
        }
    }

    private void WaitLocked(TimeSpan? limit = null)
    {
        var wait = limit ?? Timeout.InfiniteTimeSpan;

        // Only outstanding chunks can trip the watchdog; every wait is then cut to the stall time
        // left, and the stall is checked before and after sleeping.
        if (_outstanding > 0)
        {
            var stalled = Options.BulkProgressTimeout - _scope.Time.GetElapsedTime(_lastProgress);
            if (stalled <= TimeSpan.Zero)
            {
                _tripped = true;
                // Returns without waiting; callers see _tripped at the top of their loop.
                return;
            }

            if (wait == Timeout.InfiniteTimeSpan || stalled < wait)
                wait = stalled;
        }

        Monitor.Wait(_gate, wait);

        if (_outstanding > 0 && !_tripped &&
            _scope.Time.GetElapsedTime(_lastProgress) >= Options.BulkProgressTimeout)
        {
            _tripped = true;
        }
    }

    // -- removal of the spool file ------------------------------------------

    private void ReleaseQueued()
    {
        // Drained under the lock and released outside it; Dispose, RunTrip and Run's finally all
        // call this, and a later call finds the queue empty.
        var queued = new List<SpooledPrintJob>();
        lock (_gate)
        {
            while (_jobs.TryDequeue(out var job))
                queued.Add(job.Spooled);
        }

        foreach (var spooled in queued)
            Release(spooled);
    }

    private void Release(SpooledPrintJob spooled)
    {
        try
        {
            // A file reached on two paths is disposed and counted once; failures are only logged,
            // so callers in finally blocks carry on.
            if (!spooled.IsReleased)
            {
                spooled.Dispose();
                DeviceCounters.Add(ref Counters.JobsReleased);
            }
        }
        catch (Exception ex)
        {
            _scope.Logger.LogWarning(ex, "A spool file could not be released");
        }
    }

    /// <summary>A spooled copy awaiting transmission and the identifier it is sent under.</summary>
    private sealed class PendingJob(uint jobId, PrinterRelay printer, SpooledPrintJob spooled)
    {
        public uint JobId { get; } = jobId;
        public PrinterRelay Printer { get; } = printer;
        public SpooledPrintJob Spooled { get; } = spooled;

        /// <summary>Set when the printer is closed, so the copy is neither sent further nor waited for.</summary>
        public bool Cancelled { get; set; }

        /// <summary>
        /// Written by OnResult and read by the transmission thread, always under _gate.
        /// </summary>
        public PrintJobResultStatus? Result { get; set; }
    }
}
