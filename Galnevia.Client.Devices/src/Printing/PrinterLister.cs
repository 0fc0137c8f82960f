/*
 * Lists spooler queues from an IPrinterSource and turns each into a PrinterEntry, all within one
 * time budget taken from options.DetailsTimeout. Enumeration and each per-printer description read
 * run on long-running background tasks, so a stuck spooler call cannot hold the caller past the
 * budget. Reads are cached by printer name in _reads under _gate, so later listings reuse reads
 * that are still running or were answered recently. ListAsync filters the queues, starts or reuses
 * reads, waits out what is left of the budget, then builds sorted entries from whatever has
 * finished.
 */
using System.Diagnostics;
using Galnevia.Client.Devices.Printing.Native;

namespace Galnevia.Client.Devices.Printing;

internal sealed class PrinterLister
{
    /// <summary>
    /// A completed read answered within this span is reused unless refresh is asked for: an answer
    /// from four minutes ago is reused, while one from eleven minutes ago starts a new read.
    /// </summary>
    public static readonly TimeSpan AnswerLifetime = TimeSpan.FromMinutes(10);
    private const uint PrinterAttributeHidden = 0x00000020;
    private const uint PrinterAttributeFax = 0x00004000;
    private const uint PrinterStatusPendingDeletion = 0x00000004;
    private IPrinterSource _source;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by name ignoring case, so names that differ only in case share one read.
    /// </summary>
    private readonly Dictionary<string, Read> _reads = new(StringComparer.OrdinalIgnoreCase);

    public PrinterLister(IPrinterSource source)
    {
        _source = source;
    }

    public async Task<IReadOnlyList<PrinterEntry>> ListAsync(
        PrinterCatalogueOptions options, CancellationToken cancellationToken)
    {
        var timeout = options.DetailsTimeout;
        long started = Stopwatch.GetTimestamp();
        // Linked so that a caller's cancellation also ends the waiting delays. It is cancelled
        // before returning so the pending delay stops.
        var give = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            var enumeration = Task.Factory.StartNew(
                () => (Queues: _source.EnumerateQueues(), Default: _source.GetDefaultPrinterName()),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
            // If enumeration outlasts the timeout, the result is an empty list. The enumeration
            // task keeps running and its result is dropped.
            if (await Task.WhenAny(enumeration, Task.Delay(timeout, give.Token)).ConfigureAwait(false) != enumeration)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return [];
            }
            var (queues, defaultName) = await enumeration.ConfigureAwait(false);
            var pending = new List<(SpoolerQueue Queue, string? Galnevia, Read? Read)>();
            foreach (var queue in queues)
            {
                if (queue.Name.Length == 0)
                {
                    continue;
                }
                if ((queue.Attributes & (PrinterAttributeHidden | PrinterAttributeFax)) != 0)
                {
                    continue;
                }
                if ((queue.Status & PrinterStatusPendingDeletion) != 0)
                {
                    continue;
                }
                // The lambda lets Recognise read the port values only when it needs them. A
                // non-null result becomes the entry's GalneviaQueueReason.
                string? galnevia = GalneviaQueues.Recognise(
                    queue.Driver, queue.Port, queue.Location, queue.Comment,
                    () => _source.ReadPortValues(queue.Port));
                if (galnevia is not null && !options.IncludeGalneviaQueues)
                {
                    continue;
                }
                // Such queues get no description read, so their entries carry no capabilities.
                pending.Add((queue, galnevia,
                    galnevia is null ? StartRead(queue.Name, options.RefreshDetails) : null));
            }
            long now = Stopwatch.GetTimestamp();
            // Only reads that are still running and started less than one timeout ago are awaited.
            // An older cached read that is still hung is not waited on again.
            var running = pending
                .Where(item => item.Read is { } read && !read.Task.IsCompleted &&
                    Stopwatch.GetElapsedTime(read.StartedAt, now) < timeout)
                .Select(item => item.Read!.Task)
                .ToList();
            if (running.Count > 0)
            {
                // The wait uses what remains of the budget for the whole call. With a 5 s timeout
                // and a 2 s enumeration, reads get at most 3 s, and a spent budget gives a zero
                // wait.
                var left = timeout - Stopwatch.GetElapsedTime(started, now);
                await Task.WhenAny(
                    Task.WhenAll(running),
                    Task.Delay(left < TimeSpan.Zero ? TimeSpan.Zero : left, give.Token)).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }
            await give.CancelAsync().ConfigureAwait(false);
            return [.. pending
                .Select(item => ToEntry(item.Queue, item.Galnevia, item.Read, defaultName))
                .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)];
        }
        finally
        {
            give.Dispose();
        }
    }

    private Read StartRead(string name, bool refresh)
    {
        lock (_gate)
        {
            // A read is reused while it is running or fresh. Otherwise it is replaced, and the old
            // task is left to finish on its own.
            if (_reads.TryGetValue(name, out Read? existing) && IsUsable(existing, refresh))
            {
                return existing;
            }
            Read read = new();
            read.Task = Task.Factory.StartNew(
                () => ReadOrNull(name, read),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
            _reads[name] = read;
            return read;
        }
    }

    private sealed class Read
    {
        public Task<PrinterDescription?> Task { get; set; } = null!;
        public long StartedAt { get; } = Stopwatch.GetTimestamp();
        /// <summary>
        /// Stays zero until a read succeeds. It is accessed through Volatile because the background
        /// task writes it while listing threads read it. A read that threw keeps zero, so IsUsable
        /// never reuses a completed failed read.
        /// </summary>
        public long AnsweredAt;
    }

    private static bool IsUsable(Read read, bool refresh)
    {
        if (!read.Task.IsCompleted)
        {
            return true;
        }
        long answered = Volatile.Read(ref read.AnsweredAt);
        return !refresh && answered != 0 &&
            Stopwatch.GetElapsedTime(answered) < AnswerLifetime;
    }

    private PrinterDescription? ReadOrNull(string name, Read read)
    {
        try
        {
            PrinterDescription? description = _source.ReadDescription(name);
            Volatile.Write(ref read.AnsweredAt, Stopwatch.GetTimestamp());
            return description;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure other than running out of memory becomes null, which ToEntry reports as
            // no answer in time.
            return null;
        }
    }

    /// <summary>
    /// True for the nul: port, for any port containing an asterisk, and for ports ending in .pdf,
    /// .xps or .oxps.
    /// </summary>
    internal static bool IsVirtualPort(string port)
    {
        return port.Equals("nul:", StringComparison.OrdinalIgnoreCase) ||
            port.Contains('*') ||
            port.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ||
            port.EndsWith(".xps", StringComparison.OrdinalIgnoreCase) ||
            port.EndsWith(".oxps", StringComparison.OrdinalIgnoreCase);
    }

    private static PrinterEntry ToEntry(
        SpoolerQueue queue, string? galneviaReason, Read? read, string? defaultName)
    {
        // Only a task that completed successfully gives a description. A read that is still
        // running counts as no answer.
        PrinterDescription? description = read?.Task is { IsCompletedSuccessfully: true } ? read.Task.Result : null;
        (bool notReady, string statusText) = PrinterStatus.Describe(queue.Status, queue.Attributes);
        bool printsToFile = queue.Port.Equals("FILE:", StringComparison.OrdinalIgnoreCase) ||
            queue.Port.Equals("PORTPROMPT:", StringComparison.OrdinalIgnoreCase);
        var remarks = new List<string>();
        if (galneviaReason is not null)
        {
            remarks.Add("a queue that a Galnevia host on this PC made for a remote user");
        }
        else if (description is null)
        {
            remarks.Add("did not say what it can do in time");
        }
        if (printsToFile)
        {
            remarks.Add("asks for a file name when it prints");
        }
        else if (IsVirtualPort(queue.Port))
        {
            remarks.Add("a virtual printer: it writes a file or starts a program " +
                "of its own, and may show a window");
        }
        if (notReady)
        {
            remarks.Add(statusText);
        }
        return new PrinterEntry
        {
            Name = queue.Name,
            IsDefault = defaultName is not null &&
                string.Equals(defaultName, queue.Name, StringComparison.OrdinalIgnoreCase),
            Port = queue.Port,
            Driver = queue.Driver,
            IsReady = !notReady,
            StatusText = statusText,
            PrintsToFile = printsToFile,
            Description = description,
            Capabilities = description is null ? null : PrinterCapabilityMapper.ToOffer(description),
            Remark = remarks.Count == 0 ? null : string.Join("; ", remarks),
            GalneviaQueueReason = galneviaReason,
        };
    }
}
