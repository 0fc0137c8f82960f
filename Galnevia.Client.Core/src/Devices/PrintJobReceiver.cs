/*
 * Takes print jobs that arrive as a begin message, data blocks and an end message, checks them on
 * the calling thread, and passes the work to a spool thread through a channel of SpoolItem
 * records. The spool thread opens a randomly named file, writes and hashes each block, and
 * compares the SHA-256 at the end. It then sends intact jobs through a second channel to a print
 * thread. The handlers and both workers share _current, _waiting, _backlogBytes and the file sets
 * guarded by _liveGate. Every path ends in Finish, which closes and deletes the file and sends at
 * most one outcome per job. StopAsync closes the spool channel; the spool loop then drains and
 * completes the print channel in turn.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Galnevia.Client.Core.Devices;

using CorePrintJobResultMessage = Galnevia.Protocol.Session.PrintJobResultMessage;
using PrintJobBegin = Galnevia.Protocol.Session.PrintJobBeginMessage;
using PrintJobEnd = Galnevia.Protocol.Session.PrintJobEndMessage;
using PrintJobFormat = Galnevia.Protocol.Session.PrintJobFormat;
using PrintJobParameters = Galnevia.Protocol.Session.PrintJobParameters;
using PrintJobResultStatus = Galnevia.Protocol.Session.PrintJobResultStatus;

/// <summary>Receives documents and gives them to the printers, one at a time.</summary>
/// <remarks>
///   <para>
///     This object owns three things and lets none of them interfere with the others.
///     The <b>dispatcher</b> is the thread that reads the messages and is never
///     blocked by anything: it only changes the state of the job and puts the data on a
///     queue whose size is capped. The <b>spool</b> writes the data to one file in the
///     spool folder, hashes it as it passes, and checks the file against the hash
///     at the end, so a document that was damaged on its way cannot be printed. The
///     <b>printer</b> takes a document only once it is complete and intact.
///   </para>
///   <para>
///     Only one job is received at a time, and at most <see cref="MaxQueuedJobs"/>
///     documents wait to be printed.
///   </para>
///   <para>
///     Nothing received is taken onto the computer on faith. The size of a job and the
///     size of what remains waiting are capped, the rate of jobs is kept down, the host
///     is allowed only a little time between blocks, the title used to print is made
///     safe, and the file is opened so that nothing else may read it.
///   </para>
/// </remarks>
internal sealed class PrintJobReceiver
{
    /// <summary>How long a job may stay started without a new block arriving.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How many documents at most may be waiting to be printed.</summary>
    public const int MaxQueuedJobs = 2;

    /// <summary>How much data may stay on the computer waiting to be written, at the most.</summary>
    public const long DefaultBacklogBytes = 8L * 1024 * 1024;

    /// <summary>How many refusal notices may be sent at once.</summary>
    public const int RefusalBurst = 20;

    /// <summary>How many refusal notices may be sent each second.</summary>
    public const int RefusalsPerSecond = 20;

    /// <summary>What a message is charged for even when it carries next to nothing.</summary>
    private const int MinChunkCharge = 1024;

    /// <summary>
    /// Sixty seconds in microseconds, the window over which TakeRateSlot counts accepted jobs
    /// against MaxJobsPerMinute.
    /// </summary>
    private const long RateWindowMicros = 60_000_000;
    /// <summary>
    /// Buffer size given to the FileStream that OpenFile creates.
    /// </summary>
    private const int SpoolBufferSize = 64 * 1024;
    /// <summary>
    /// When the spool worker starts, spool-named files whose last write is older than this are
    /// deleted.
    /// </summary>
    private static readonly TimeSpan StaleAge = TimeSpan.FromDays(1);

    /// <summary>
    /// Returns null for an unknown identifier; OnBegin refuses the job in that case.
    /// </summary>
    private readonly Func<byte, PrinterRedirection?> _findPrinter;
    /// <summary>
    /// Called from the dispatcher for refusals and from either worker thread through Finish.
    /// </summary>
    private readonly Func<CorePrintJobResultMessage, bool> _sendResult;
    private readonly DeviceRedirectionOptions _limits;
    /// <summary>
    /// The one clock for idle timing, the job-rate window and the refusal limiter; all of these
    /// compare microsecond values from it.
    /// </summary>
    private readonly Func<long> _nowMicros;
    private readonly DeviceCounters _counters;
    private readonly string _spoolDirectory;
    /// <summary>
    /// Defaults to OpenFile when the constructor is given null.
    /// </summary>
    private readonly Func<string, Stream> _openSpool;
    private readonly long _backlogLimit;
    private readonly RateLimiter _refusals;

    // The job that is being received, if any.
    private Job? _current;

    // Charged when a message is accepted and given back once the spool has let it go,
    // so that what waits to be written stays under the limit.
    private long _backlogBytes;
    /// <summary>
    /// Microsecond time of the last begin or accepted block. Tick also refreshes it while the
    /// session is inactive.
    /// </summary>
    private long _lastActivity;

    // How many documents are waiting for the printer or being printed. It is
    // incremented once a document has been received in full, and no sooner.
    private int _waiting;
    /// <summary>
    /// Zero until EnsureStarted swaps it to one; StopAsync reads it to skip waiting when no worker
    /// ever ran.
    /// </summary>
    private int _started;
    /// <summary>
    /// Set to one by StopAsync. After that, begin and data messages are dropped and the spool skips
    /// opening and writing.
    /// </summary>
    private int _stopping;

    /// <summary>
    /// Cancelled by StopAsync. Each print links its token, so a print in progress is cancelled when
    /// the session ends.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Read only by SpoolLoop. OnBegin, OnData, OnEnd and, through GiveUp, Tick write to it. Its
    /// size is kept down by the _backlogBytes check in OnData rather than by a capacity.
    /// </summary>
    private readonly Channel<SpoolItem> _spool = Channel.CreateUnbounded<SpoolItem>(new UnboundedChannelOptions
    {
        SingleReader = true,
    });

    /// <summary>
    /// Written only by CompleteDocument on the spool thread and read only by PrintLoop. SpoolLoop
    /// completes it on exit, and that ends PrintLoop.
    /// </summary>
    private readonly Channel<Job> _print = Channel.CreateUnbounded<Job>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = true,
    });

    /// <summary>
    /// Times at which jobs were accepted, oldest at the front, so expired entries can be dropped
    /// from the head.
    /// </summary>
    private readonly Queue<long> _accepted = new();
    /// <summary>
    /// Guards _liveFiles and _openJobs, which both workers and StopAsync touch.
    /// </summary>
    private readonly object _liveGate = new();
    /// <summary>
    /// Paths that may exist on disk. A path is added before its file is opened and removed only
    /// after a successful delete, so StopAsync retries whatever is left.
    /// </summary>
    private readonly HashSet<string> _liveFiles = new(StringComparer.Ordinal);
    /// <summary>
    /// Jobs whose spool stream is still open. SpoolLoop's finally block closes and deletes these.
    /// </summary>
    private readonly HashSet<Job> _openJobs = new();
    /// <summary>
    /// Already-completed tasks until EnsureStarted replaces them.
    /// </summary>
    private Task _spoolWorker = Task.CompletedTask;
    private Task _printWorker = Task.CompletedTask;

    /// <summary>Creates the object.</summary>
    /// <param name="findPrinter">Finds an exported printer by its identifier, or nothing.</param>
    /// <param name="sendResult">Writes the outcome of one job back to the host.</param>
    /// <param name="limits">The limits and the spool location to use.</param>
    /// <param name="nowMicros">A monotonic clock, in microseconds.</param>
    /// <param name="counters">The counters of the redirection.</param>
    /// <param name="openSpool">How the spool file is opened. The default opens it exclusively.</param>
    /// <param name="backlogBytes">How much data may stay on the computer waiting to be written, at the most.</param>
    public PrintJobReceiver(
        Func<byte, PrinterRedirection?> findPrinter,
        Func<CorePrintJobResultMessage, bool> sendResult,
        DeviceRedirectionOptions limits,
        Func<long> nowMicros,
        DeviceCounters counters,
        Func<string, Stream>? openSpool = null,
        long backlogBytes = DefaultBacklogBytes)
    {
        _findPrinter = findPrinter;
        _sendResult = sendResult;
        _limits = limits;
        _nowMicros = nowMicros;
        _counters = counters;
        _openSpool = openSpool ?? OpenFile;
        _backlogLimit = backlogBytes;
        _refusals = new RateLimiter(RefusalBurst, RefusalsPerSecond, nowMicros);
        // A blank SpoolDirectory falls back to a "spool" folder under the temp path.
        _spoolDirectory = string.IsNullOrWhiteSpace(limits.SpoolDirectory)
            ? Path.Combine(Path.GetTempPath(), "Galnevia", "spool")
            : limits.SpoolDirectory;
    }

    /// <summary>Called regularly; notices a job whose host has stopped sending its blocks.</summary>
    /// <remarks>
    ///   While the session is not active, the time is only marked, so that a job does not
    ///   inherit a long idle time that had nothing to do with it.
    /// </remarks>
    /// <param name="sessionActive">Whether the session is receiving messages; otherwise no time passes.</param>
    public void Tick(bool sessionActive)
    {
        var now = _nowMicros();
        if (!sessionActive)
        {
            // Time spent while the session is inactive is never counted toward IdleTimeout,
            // because the mark moves forward on every such tick.
            Volatile.Write(ref _lastActivity, now);
            return;
        }

        // No job, or one already given up, means there is nothing to time out.
        if (Volatile.Read(ref _current) is not { } job || job.Dead)
        {
            return;
        }

        // IdleTimeout is converted from ticks to microseconds: 30 s is 300,000,000 ticks, divided
        // by 10 ticks per microsecond gives 30,000,000.
        if (now - Volatile.Read(ref _lastActivity) >= IdleTimeout.Ticks / TimeSpan.TicksPerMicrosecond)
        {
            // GiveUp clears _current, so the next OnBegin is not refused as busy.
            GiveUp(job, PrintJobResultStatus.Failed, "the host stopped sending the document");
        }
    }

    /// <summary>Handles beginning a job and opens the file it will be stored in.</summary>
    /// <remarks>
    ///   Anything that decides whether the job is accepted is decided here, so that a job
    ///   that cannot be printed is never asked of a printer. The file is created in the
    ///   spool folder under a random name, so that what the host calls it cannot be used
    ///   to choose where anything is written.
    /// </remarks>
    public void OnBegin(PrintJobBegin begin)
    {
        // No job starts once stopping. No refusal is sent, only the drop is counted.
        if (Volatile.Read(ref _stopping) != 0)
        {
            Interlocked.Increment(ref _counters.PrintMessagesDropped);
            return;
        }

        // A job still being received for a printer that has been closed is given up,
        // so that it does not stand in the way of the new one.
        if (Volatile.Read(ref _current) is { Dead: false, Printer.IsFinal: true } superseded)
        {
            // Giving it up clears _current, so the busy check further down does not refuse the new
            // job because of it.
            GiveUp(superseded, PrintJobResultStatus.Cancelled, "the printer was closed");
        }

        // The checks run in order and the first failing one supplies the refusal text.
        var printer = _findPrinter(begin.PrinterId);
        var settings = new PrintJobParameters();
        string? refusal = null;

        // A printer that has been closed is treated the same as one that does not exist.
        if (printer is null || printer.IsFinal)
        {
            refusal = "there is no such printer";
        }
        else if (!printer.Offers(begin.Format))
        {
            refusal = "the printer was not offered for documents of this format";
        }
        else if (begin.Copies > printer.MaxCopies)
        {
            refusal = "more copies than the printer was offered for";
        }
        else if (begin.TotalLength > (ulong)_limits.MaxDocumentBytes)
        {
            refusal = "the document is larger than the client accepts";
        }
        else if (!PrintJobParameters.TryRead(begin.Parameters.Span, out settings))
        {
            refusal = "the settings of the job cannot be read";
        }
        else if (printer.Refuse(settings) is { } applied)
        {
            refusal = applied;
        }
        else if (Volatile.Read(ref _current) is not null)
        {
            refusal = "another job is still being received";
        }
        else if (Volatile.Read(ref _waiting) >= MaxQueuedJobs)
        {
            refusal = "too many documents are waiting to be printed";
        }
        else if (!TakeRateSlot())
        {
            refusal = "too many jobs in the last minute";
        }

        if (refusal is not null)
        {
            // The rejection is counted whether or not a notice is sent.
            Interlocked.Increment(ref _counters.PrintJobsRejected);

            // Refusal notices are limited in rate, so that they cannot be used to flood
            // the session. What does not fit is dropped and counted.
            if (_refusals.TryTake())
            {
                _sendResult(new CorePrintJobResultMessage(begin.JobId, PrintJobResultStatus.Rejected, refusal));
            }
            else
            {
                Interlocked.Increment(ref _counters.PrintMessagesDropped);
            }
            return;
        }

        // The title is made safe before it is used to print. If nothing of it is left,
        // printing says just `document`.
        var title = DeviceText.ForMessage(begin.Title);
        // The name is 32 lowercase hex characters from the Guid's "N" form plus the format's
        // extension. This is exactly the shape IsSpoolName accepts, so a stale-file sweep can
        // recognise it.
        var path = Path.Combine(
            _spoolDirectory,
            Guid.NewGuid().ToString("N") + Extension(begin.Format));
        // printer is non-null here because a null printer was refused above.
        var job = new Job(begin.JobId, printer!, begin, settings, title.Length > 0 ? title : "document", path);
        // The idle mark is reset before the job is published. Otherwise Tick could measure the new
        // job against an old timestamp and give it up at once.
        Volatile.Write(ref _lastActivity, _nowMicros());
        Volatile.Write(ref _current, job);
        Interlocked.Increment(ref _counters.PrintJobsAccepted);
        // The worker threads start with the first accepted job.
        EnsureStarted();

        // Opening the file is queued behind whatever is already being written, so that
        // the dispatcher is not waiting for the disk.
        Enqueue(new SpoolItem(
            SpoolKind.Open,
            job,
            null,
            0,
            null,
            null,
            string.Empty));
    }

    /// <summary>Handles a block of the document of the job that is being received.</summary>
    /// <remarks>
    ///   What arrives is required to follow on from what there already is, and the document
    ///   is not allowed to grow past what its beginning said it would be. The data is copied
    ///   into memory that the spool will let go of, so that the message's own buffer can be
    ///   given back to the reader.
    /// </remarks>
    public void OnData(in Galnevia.Protocol.Session.PrintJobDataHeader header, ReadOnlySpan<byte> payload)
    {
        // Blocks for another job, a given-up job, or arriving after stop are only counted.
        if (Volatile.Read(ref _current) is not { } job || job.JobId != header.JobId || job.Dead
            || Volatile.Read(ref _stopping) != 0)
        {
            Interlocked.Increment(ref _counters.PrintMessagesDropped);
            return;
        }

        // Computed up front. Nothing about the job changes unless every check below passes.
        var received = job.Received + (ulong)payload.Length;
        if (job.Printer.IsFinal)
        {
            GiveUp(job, PrintJobResultStatus.Cancelled, "the printer was closed");
        }
        else if (header.Offset != job.Received)
        {
            GiveUp(job, PrintJobResultStatus.Failed, "the data of the document does not follow on");
        }
        else if (job.Declared != 0 && received > job.Declared)
        {
            GiveUp(job, PrintJobResultStatus.Failed, "the document is longer than the job announced");
        }
        else if (received > (ulong)_limits.MaxDocumentBytes)
        {
            GiveUp(job, PrintJobResultStatus.Overflow, "the document is larger than the client accepts");
        }
        else if (Interlocked.Read(ref _backlogBytes) + Charge(payload.Length) > _backlogLimit)
        {
            GiveUp(job, PrintJobResultStatus.Overflow, "the client cannot store the document as fast as it arrives");
        }
        else
        {
            // The rented array may be longer than the payload, so the item carries the real length
            // alongside it.
            var buffer = ArrayPool<byte>.Shared.Rent(payload.Length);
            payload.CopyTo(buffer);
            job.Received = received;
            Volatile.Write(ref _lastActivity, _nowMicros());
            // This charge is given back by ReturnBuffer once the spool has handled or dropped the
            // item.
            Interlocked.Add(ref _backlogBytes, Charge(payload.Length));
            Interlocked.Add(ref _counters.PrintBytesReceived, payload.Length);
            Enqueue(new SpoolItem(SpoolKind.Data, job, buffer, payload.Length, null, null, string.Empty));
        }
    }

    /// <summary>Handles the end of a job and, when the document is complete, queues it to be checked and printed.</summary>
    public void OnEnd(PrintJobEnd end)
    {
        // An end for a job that is not current, or for no job at all, is counted and ignored.
        if (Volatile.Read(ref _current) is not { } job || job.JobId != end.JobId)
        {
            Interlocked.Increment(ref _counters.PrintMessagesDropped);
            return;
        }

        // The job is no longer being received: from here on nothing the host sends
        // concerns it.
        Volatile.Write(ref _current, null);

        // GiveUp has already queued an Abort, and that Abort sends the outcome.
        if (job.Dead)
        {
            return; // the outcome has already been sent
        }

        // An Abort with no status makes Finish clean up without sending an answer.
        if (end.Status != Galnevia.Protocol.Session.PrintJobEndStatus.Complete)
        {
            job.Dead = true;
            Enqueue(new SpoolItem(SpoolKind.Abort, job, null, 0, null, null, string.Empty));
        }
        else if (end.TotalLength != job.Received
            || (job.Declared != 0 && job.Declared != job.Received))
        {
            job.Dead = true;
            Enqueue(new SpoolItem(SpoolKind.Abort, job, null, 0, null, PrintJobResultStatus.Failed, "the length of the document is not what was announced"));
        }
        else
        {
            // The job is now waiting for the printer: `OnBegin` may start the next one.
            Volatile.Write(ref job.Waiting, 1);
            // Counts against MaxQueuedJobs until Finish clears job.Waiting.
            Interlocked.Increment(ref _waiting);
            // The spool thread compares the finished hash against this copy of the sender's hash.
            Enqueue(new SpoolItem(SpoolKind.End, job, null, 0, end.Sha256.ToArray(), null, string.Empty));
        }
    }

    /// <summary>Stops receiving, and deletes the spool files that are still in use.</summary>
    /// <remarks>
    ///   The wait for the workers is bounded by <paramref name="timeout"/>.
    /// </remarks>
    public async Task StopAsync(TimeSpan timeout)
    {
        // Set before the channel closes, so handlers running at the same time drop their messages
        // rather than queue them.
        Interlocked.Exchange(ref _stopping, 1);
        // Cancels a print in progress through the linked token in PrintLoop.
        _stop.CancelAsync();
        // Queued items still drain with stopping set: Open and Data are skipped, End finishes
        // silently, and Abort still reports. SpoolLoop then completes the print channel.
        _spool.Writer.TryComplete();

        // Nothing was started, so there is nothing to wait for and nothing that was
        // spooled to remove.
        if (Volatile.Read(ref _started) == 0)
        {
            return;
        }

        try
        {
            // On timeout the workers keep running; the files they still list are deleted anyway
            // below.
            await Task.WhenAll(_spoolWorker, _printWorker).WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A document is still being printed; the files that are left are removed below.
        }
        catch (Exception)
        {
            // The worker failing is not a reason to stop being able to close.
        }

        string[] left;
        lock (_liveGate)
        {
            // The paths are copied under the lock and deleted outside it, so the workers are not
            // held up by file operations.
            left = _liveFiles.ToArray();
        }

        foreach (var file in left)
        {
            TryDelete(file);
        }
    }

    /// <summary>Puts away the files that an earlier run could not remove.</summary>
    /// <remarks>
    ///   A file in the folder that does not have the name a spool file is given is left
    ///   alone, whoever it belongs to.
    /// </remarks>
    internal static int SweepStaleFiles(string directory, TimeSpan age)
    {
        // Returns how many files were deleted; this class's own call ignores the count.
        var removed = 0;
        try
        {
            // A missing directory throws here, the catch below swallows it, and the method returns
            // 0.
            foreach (var path in Directory.EnumerateFiles(directory))
            {
                if (!IsSpoolName(Path.GetFileName(path)))
                {
                    continue;
                }

                // Only files last written longer than age ago are deleted; StaleAge makes that one
                // day.
                if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow - age && TryDelete(path))
                {
                    removed++;
                }
            }
        }
        catch (Exception)
        {
            // A stale file is not worth reporting: the next run tries again.
        }

        return removed;
    }

    private void EnsureStarted()
    {
        // Exchange lets only the first caller start the workers.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        // Both loops block on their channels synchronously, so each gets a thread of its own.
        _spoolWorker = OwnThread.Start("Galnevia print spool", SpoolLoop);
        _printWorker = OwnThread.Start("Galnevia print", PrintLoop);
    }

    private bool TakeRateSlot()
    {
        var now = _nowMicros();
        // Entries sixty seconds old or older no longer count. With MaxJobsPerMinute at 5 and five
        // jobs in the last minute, the next one is refused until the oldest ages out.
        while (_accepted.Count > 0 && now - _accepted.Peek() >= RateWindowMicros)
        {
            _accepted.Dequeue();
        }

        if (_accepted.Count >= _limits.MaxJobsPerMinute)
        {
            return false;
        }

        _accepted.Enqueue(now);
        return true;
    }

    // Marks the job as given up and lets the spool close it and report the outcome.
    private void GiveUp(Job job, PrintJobResultStatus status, string text)
    {
        // Dead is set first so later blocks and ticks ignore the job. The compare-exchange clears
        // _current only if this job is still the current one.
        job.Dead = true;
        Interlocked.CompareExchange(ref _current, null, job);
        // Queued behind the job's earlier items, so its file is closed after any pending writes.
        Enqueue(new SpoolItem(SpoolKind.Abort, job, null, 0, null, status, text));
    }

    private static long Charge(int length)
    {
        // Example: Charge(10) is 1,024 and Charge(4,096) is 4,096.
        return Math.Max(length, MinChunkCharge);
    }

    private void Enqueue(SpoolItem item)
    {
        // Writing to an unbounded channel fails only after the channel has been completed.
        if (_spool.Writer.TryWrite(item))
        {
            return;
        }

        // The writer being closed is the normal end of the session: the message is gone.
        ReturnBuffer(item);
    }

    private void ReturnBuffer(SpoolItem item)
    {
        // Only Data items carry a buffer. The same Charge(Length) that OnData added is subtracted,
        // so the backlog balances.
        if (item.Buffer is not null)
        {
            ArrayPool<byte>.Shared.Return(item.Buffer);
            Interlocked.Add(ref _backlogBytes, -Charge(item.Length));
        }
    }

    private void SpoolLoop()
    {
        try
        {
            // Leftovers from earlier runs are cleared on the spool thread before any new file is
            // made.
            SweepStaleFiles(_spoolDirectory, StaleAge);

            var reader = _spool.Reader;
            // Returns false once the channel is completed and empty, and that ends the loop.
            while (reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
            {
                while (reader.TryRead(out var item))
                {
                    try
                    {
                        HandleSpoolItem(item);
                    }
                    catch (Exception)
                    {
                        // Finish can safely run again for the same job, because Job.Ended lets
                        // only one outcome out.
                        Finish(item.Job, PrintJobResultStatus.Failed, "the client could not store the document");
                    }
                    finally
                    {
                        // Runs whatever the item's kind or outcome, so no rented buffer or backlog
                        // charge leaks.
                        ReturnBuffer(item);
                    }
                }
            }
        }
        finally
        {
            // Whatever was being received when the worker ended never has anything that
            // will close and delete it, so what remains open is closed and deleted here.
            Job[] open;
            // Jobs still open here are closed and deleted with a null status, so no answer is sent
            // for them.
            lock (_liveGate)
            {
                open = _openJobs.ToArray();
            }

            foreach (var job in open)
            {
                Finish(job, null, string.Empty);
            }

            // Lets PrintLoop print what it already holds and then return.
            _print.Writer.TryComplete();
        }
    }

    private void HandleSpoolItem(SpoolItem item)
    {
        var job = item.Job;
        // Read once per item, so one item is handled consistently even if stopping flips
        // meanwhile.
        var stopping = Volatile.Read(ref _stopping) != 0;

        switch (item.Kind)
        {
            case SpoolKind.Open:
                // A job given up before its file opened gets no file; the Abort that follows finds
                // nothing to delete.
                if (job.Dead || stopping)
                {
                    break;
                }

                try
                {
                    Directory.CreateDirectory(_spoolDirectory);
                    lock (_liveGate)
                    {
                        // The path is recorded before the open, so a file created by a failing
                        // open is still found by StopAsync.
                        _liveFiles.Add(job.Path);
                    }
                    // The default opener uses CreateNew, which fails if the name already exists.
                    job.File = _openSpool(job.Path);
                    job.Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    lock (_liveGate)
                    {
                        _openJobs.Add(job);
                    }
                }
                catch (Exception)
                {
                    Finish(job, PrintJobResultStatus.Failed, "the client could not store the document");
                }
                break;

            case SpoolKind.Data:
                // Data for a job whose file never opened is skipped; its outcome was already sent
                // by Finish in the Open case.
                if (job.Dead || job.File is null || job.Hash is null || stopping)
                {
                    break;
                }

                try
                {
                    var data = item.Buffer!.AsSpan(0, item.Length);
                    // The bytes written and the bytes hashed are the same span, so the final hash
                    // covers exactly the file's contents.
                    job.File.Write(data);
                    job.Hash.AppendData(data);
                }
                catch (Exception)
                {
                    Finish(job, PrintJobResultStatus.Failed, "the client could not store the document");
                }
                break;

            case SpoolKind.End:
                // An End for a job that lost its file, or one arriving while stopping, is cleaned
                // up without an answer.
                if (job.Dead || job.File is null || job.Hash is null || stopping)
                {
                    Finish(job, null, string.Empty);
                    break;
                }

                CompleteDocument(job, item.Sha256!);
                break;

            case SpoolKind.Abort:
                Finish(job, item.Status, item.Text);
                break;
        }
    }

    private void CompleteDocument(Job job, byte[] expectedHash)
    {
        byte[] actual;
        try
        {
            // The stream is flushed and closed before hashing finishes and before the printer
            // reads the path. The path stays in _liveFiles until Finish deletes it.
            job.File!.Flush();
            job.File.Dispose();
            job.File = null;
            lock (_liveGate)
            {
                _openJobs.Remove(job);
            }

            actual = job.Hash!.GetHashAndReset();
        }
        catch (Exception)
        {
            Finish(job, PrintJobResultStatus.Failed, "the client could not store the document");
            return;
        }

        // FixedTimeEquals also returns false when the two lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(actual, expectedHash))
        {
            Finish(job, PrintJobResultStatus.Failed, "the document does not match its hash: it was damaged on the way");
            return;
        }

        // This fails only after the print channel has been completed.
        if (!_print.Writer.TryWrite(job))
        {
            Finish(job, PrintJobResultStatus.Cancelled, "the session ended");
        }
    }

    private void PrintLoop()
    {
        var reader = _print.Reader;
        while (reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
        {
            while (reader.TryRead(out var job))
            {
                // These defaults stand when PrintAsync throws anything other than a cancellation.
                var status = PrintJobResultStatus.Failed;
                var text = "the printer could not print the document";
                try
                {
                    // A job queued before a stop or a printer close is reported as cancelled and
                    // not printed.
                    if (Volatile.Read(ref _stopping) != 0 || job.Printer.IsFinal)
                    {
                        status = PrintJobResultStatus.Cancelled;
                        text = "the printer was closed or the session ended";
                    }
                    else
                    {
                        // The printing is cancelled by either the end of the session or the
                        // printer being closed.
                        using var combined = CancellationTokenSource.CreateLinkedTokenSource(
                            _stop.Token,
                            job.Printer.Closed);
                        // Prints from the spool file's path, waiting synchronously on this
                        // worker's own thread.
                        var outcome = job.Printer.Printer.PrintAsync(
                            job.Path,
                            job.Format,
                            job.Settings,
                            job.Title,
                            job.Copies,
                            combined.Token).GetAwaiter().GetResult();
                        status = outcome.Succeeded ? PrintJobResultStatus.Printed : PrintJobResultStatus.Failed;
                        text = outcome.Succeeded ? string.Empty : DeviceText.Or(outcome.Text, text);
                    }
                }
                catch (OperationCanceledException)
                {
                    status = PrintJobResultStatus.Cancelled;
                    text = "the printing was cancelled";
                }
                catch (Exception)
                {
                    // The message already says the printing could not be done, and the
                    // rest of the session is not to be torn down over it.
                }

                // Every job, printed or not, goes through Finish, which deletes its spool file.
                Finish(job, status, text);
            }
        }
    }

    private void Finish(Job job, PrintJobResultStatus? status, string text)
    {
        // Finish may run more than once for a job. Each step below tolerates a repeat, and Ended
        // gates the answer.
        job.Dead = true;
        try
        {
            // An error while closing is ignored so the delete and the answer still happen.
            job.File?.Dispose();
        }
        catch (Exception)
        {
        }
        job.File = null;
        job.Hash?.Dispose();
        job.Hash = null;

        // The file is removed before the outcome is sent.
        var removed = TryDelete(job.Path);
        // A path whose delete failed stays in _liveFiles, so StopAsync tries it again.
        lock (_liveGate)
        {
            _openJobs.Remove(job);
            if (removed)
            {
                _liveFiles.Remove(job.Path);
            }
        }

        // A finished job is no longer the one being received, nor one that is waiting.
        Interlocked.CompareExchange(ref _current, null, job);
        // The exchange makes sure _waiting drops only once per job, however many times Finish
        // runs.
        if (Interlocked.Exchange(ref job.Waiting, 0) != 0)
        {
            Interlocked.Decrement(ref _waiting);
        }

        // Exactly one outcome per job, whichever of the workers finishes it.
        if (Interlocked.Exchange(ref job.Ended, 1) != 0)
        {
            return;
        }

        // Anything other than Printed counts as failed, including cancellations and silent
        // cleanups.
        if (status == PrintJobResultStatus.Printed)
        {
            Interlocked.Increment(ref _counters.PrintJobsPrinted);
        }
        else
        {
            Interlocked.Increment(ref _counters.PrintJobsFailed);
        }

        // A job finished without a status is not answered.
        if (status is { } answered)
        {
            try
            {
                // Sent from whichever worker thread is finishing the job.
                _sendResult(new CorePrintJobResultMessage(job.JobId, answered, DeviceText.ForMessage(text)));
            }
            catch (Exception)
            {
                // An answer that did not get through is not allowed to stop the ones
                // that come after it.
            }
        }
    }

    private static bool TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so a path that was never created
            // counts as removed.
            File.Delete(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Opens the spool file where nothing else may read or write it.</summary>
    private static Stream OpenFile(string path)
    {
        // CreateNew never overwrites an existing file; FileShare.None keeps any other handle out
        // while the spool writes.
        return new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            SpoolBufferSize,
            FileOptions.None);
    }

    /// <summary>
    /// Every result is one of the four extensions IsSpoolName accepts.
    /// </summary>
    private static string Extension(PrintJobFormat format)
    {
        return format switch
        {
            PrintJobFormat.Pdf => ".pdf",
            PrintJobFormat.Xps => ".xps",
            PrintJobFormat.PwgRaster => ".pwg",
            _ => ".bin",
        };
    }

    /// <summary>The only files this ever deletes are ones of the shape it creates them in.</summary>
    private static bool IsSpoolName(string name)
    {
        // A matching name is 32 characters plus the extension, for example 36 characters for a
        // ".pdf" file.
        var extension = Path.GetExtension(name);
        if (extension is not (".pdf" or ".xps" or ".pwg" or ".bin") || name.Length != 32 + extension.Length)
        {
            return false;
        }

        var stem = name.AsSpan(0, 32);
        for (var i = 0; i < stem.Length; i++)
        {
            // Guid's "N" form is lowercase, so uppercase hex is never one of this class's own
            // files.
            if (!char.IsAsciiHexDigitLower(stem[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Kind decides which fields count: Data uses Buffer and Length, End uses Sha256, and Abort
    /// uses Status and Text, where a null Status means no answer is sent.
    /// </summary>
    private readonly record struct SpoolItem(
        SpoolKind Kind,
        Job Job,
        byte[]? Buffer,
        int Length,
        byte[]? Sha256,
        PrintJobResultStatus? Status,
        string Text);

    /// <summary>
    /// For a single job they arrive in the order Open, then Data, then End or Abort.
    /// </summary>
    private enum SpoolKind
    {
        Open,
        Data,
        End,
        Abort,
    }

    /// <summary>
    /// Shared between the dispatcher and both worker threads; the mutable fields below are written
    /// from more than one of them.
    /// </summary>
    private sealed class Job
    {
        public Job(
            uint jobId,
            PrinterRedirection printer,
            PrintJobBegin begin,
            PrintJobParameters settings,
            string title,
            string path)
        {
            JobId = jobId;
            Printer = printer;
            Format = begin.Format;
            Copies = begin.Copies;
            Settings = settings;
            Title = title;
            // Zero when the begin message announced no length.
            Declared = begin.TotalLength;
            Path = path;
        }

        public uint JobId { get; }

        public PrinterRedirection Printer { get; }

        public PrintJobFormat Format { get; }

        public int Copies { get; }

        public PrintJobParameters Settings { get; }

        public string Title { get; }

        /// <summary>What the beginning of the job said the document's length would be, or zero.</summary>
        public ulong Declared { get; }

        public string Path { get; }

        /// <summary>How much of the document has been received, kept here to check against the host.</summary>
        public ulong Received { get; set; }

        /// <summary>
        /// Volatile because the dispatcher, Tick and both workers read and set it.
        /// </summary>
        public volatile bool Dead;

        /// <summary>Whether the job's one outcome has been sent, which it may be only once.</summary>
        public int Ended;

        /// <summary>Whether the job is one of the ones waiting for the printer.</summary>
        public int Waiting;

        /// <summary>
        /// Owned by the spool thread; CompleteDocument or Finish closes it and sets it back to
        /// null.
        /// </summary>
        public Stream? File;

        /// <summary>
        /// Created together with File when the job is opened; Finish disposes it.
        /// </summary>
        public IncrementalHash? Hash;
    }
}
