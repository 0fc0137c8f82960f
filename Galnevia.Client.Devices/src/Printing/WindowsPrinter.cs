/*
 * Prints PDF documents from a session on a local Windows queue, each job on a thread of its own.
 * PrintAsync makes the cheap checks, then starts Run on a long-running task and waits up to the
 * job timeout plus a grace. Run opens the PDF, reads the queue and its traits, chooses a setup,
 * takes pages from the budget and hands the pages to the backend. A job that outlives the wait is
 * recorded as left behind and refuses later jobs until it ends. Dispose cancels a token linked
 * into every job, and losing the printer or the renderer raises Failed once.
 */
using System.Diagnostics;
using Galnevia.Client.Core.Devices;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Devices.Printing;

/// <summary>A Windows printer, lent to a session: a remote document is a PDF, printed with the settings chosen for it.</summary>
/// <remarks>
/// The work runs off the calling thread, on a thread of its own: <see cref="PrintAsync"/> answers when
/// the document is with the printer, and the job is stopped when it runs out of time or the client goes.
/// </remarks>
public sealed class WindowsPrinter : IPrinterDevice
{
    /// <summary>How long a cancelled job is waited for before the cancellation is passed on.</summary>
    private static readonly TimeSpan CancelGrace = TimeSpan.FromSeconds(5);

    /// <summary>How far past <see cref="WindowsPrinterOptions.JobTimeout"/> the work gets before <see cref="PrintAsync"/> gives up on it.</summary>
    private static readonly TimeSpan JobGrace = TimeSpan.FromSeconds(5);

    /// <summary>How long to keep trying to get rid of a file a printer was sent into: antivirus and indexing hold files open for seconds.</summary>
    private static readonly TimeSpan AbandonTime = TimeSpan.FromSeconds(10);

    /// <summary>How soon another try is made at deleting the file while <see cref="AbandonTime"/> lasts.</summary>
    private static readonly TimeSpan AbandonRetry = TimeSpan.FromMilliseconds(100);

    /// <summary>Cancelled by <see cref="Dispose"/>, which stops all the work still running.</summary>
    private readonly CancellationTokenSource _closed = new();

    private readonly string _name;
    private readonly WindowsPrinterOptions _options;
    private readonly IPrintBackend _backend;
    private readonly RenderBreaker _breaker;
    private readonly RenderStarter? _start;

    /// <summary>The job that did not come to an end in time, while it still runs.</summary>
    private Task? _leftBehind;
    /// <summary>
    /// Set to 1 the first time Failed is raised and never reset, so the event fires at most once.
    /// </summary>
    private int _failed;
    private int _disposed;

    /// <summary>The breaker the jobs of this printer render behind.</summary>
    internal RenderBreaker Breaker => _breaker;

    /// <summary>Lends the printer described by <paramref name="entry"/>.</summary>
    public WindowsPrinter(PrinterEntry entry, WindowsPrinterOptions? options = null)
        : this(entry, options, GdiPrintBackend.Instance)
    {
    }

    /// <summary>
    /// The public constructor passes the GDI backend and neither a breaker nor a render starter.
    /// </summary>
    internal WindowsPrinter(
        PrinterEntry entry,
        WindowsPrinterOptions? options,
        IPrintBackend backend,
        RenderBreaker? breaker = null,
        RenderStarter? start = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(backend);

        if (string.IsNullOrWhiteSpace(entry.Name))
        {
            throw new ArgumentException("A printer has a name.", nameof(entry));
        }

        // Any entry with a GalneviaQueueReason is refused, whatever that reason says.
        if (entry.GalneviaQueueReason is not null)
        {
            throw new ArgumentException(
                "A queue that a Galnevia host made is never lent: what the host prints in it would come back to it.",
                nameof(entry));
        }

        _options = options ?? new WindowsPrinterOptions();
        // The options are validated once here, and every job of this printer then reads the same
        // options.
        _options.Validate();

        _backend = backend;

        // Without a starter, jobs share the process-wide breaker. With a starter but no breaker,
        // they get a new RenderBreaker(1) of their own.
        _breaker = breaker ?? (start is null ? RenderBreaker.Process : new RenderBreaker(1));
        _start = start;
        _name = entry.Name;
        // When the entry carries no capabilities, the offer is built from the name alone, and
        // PrintAsync checks MaxCopies against that offer.
        Capabilities = entry.Capabilities ?? PrinterCapabilityMapper.ToOffer(new PrinterDescription { Name = entry.Name });
    }

    /// <summary>Opens the printer that <see cref="PrinterCatalogue"/> knows under <paramref name="name"/>, or rejects the name.</summary>
    public static async Task<WindowsPrinter> OpenAsync(
        string name,
        WindowsPrinterOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var entry = await PrinterCatalogue.FindAsync(
            name,
            new PrinterCatalogueOptions { DetailsTimeout = TimeSpan.FromSeconds(10) },
            cancellationToken).ConfigureAwait(false);

        // A name that FindAsync does not return becomes an ArgumentException rather than a null
        // printer.
        return entry is null
            ? throw new ArgumentException($"There is no printer called \"{name}\" that can be lent.", nameof(name))
            : new WindowsPrinter(entry, options);
    }

    /// <inheritdoc />
    public string DisplayName => _name;

    /// <inheritdoc />
    public PrinterOfferParameters Capabilities { get; }

    /// <summary>The printer can print no more: the session lets go of it. Raised once.</summary>
    /// <remarks>
    /// The text says either that the printer is not there any more, or that the PDF renderer is still
    /// busy with documents that did not end.
    /// </remarks>
    public event Action<string>? Failed;

    /// <inheritdoc />
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <inheritdoc />
    public async Task<PrintOutcome> PrintAsync(
        string documentPath,
        PrintJobFormat format,
        PrintJobParameters settings,
        string title,
        int copies,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentPath);
        cancellationToken.ThrowIfCancellationRequested();
        // Argument, cancellation and disposal problems throw, while refusals about the document or
        // the printer below are returned as failures.
        ObjectDisposedException.ThrowIf(IsDisposed, this);

        if (format != PrintJobFormat.Pdf)
        {
            return PrintOutcome.Failure("the printer takes PDF documents only");
        }

        // Copies must be from 1 to MaxCopies, and Run later multiplies the page count by them for
        // the budget.
        if (copies < 1 || copies > Capabilities.MaxCopies)
        {
            return PrintOutcome.Failure("more copies than the printer was offered for");
        }

        // A job that ran out of time earlier may still hold the printer.
        var stale = Volatile.Read(ref _leftBehind);
        // The left-behind task is never cleared, but once it has completed it is ignored, so the
        // printer takes jobs again by itself.
        if (stale is not null && !stale.IsCompleted)
        {
            return PrintOutcome.Failure("the printer is still busy with a document that did not come to an end");
        }

        // The linked token lets both a departed client and Dispose stop this one job.
        var closing = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _closed.Token);
        var stop = closing.Token;

        // The work may outlive this call; the token source is disposed when the work ends.
        var work = Task.Factory.StartNew(
            () => Run(documentPath, settings, title, copies, stop),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        // The continuation runs whether the work ends before or after this call returns, so the
        // linked source is disposed only when no one needs its token. Reading Exception keeps a
        // faulted task from being reported as unobserved.
        work.ContinueWith(
            static (task, state) =>
            {
                // Observed here only; Run reports its own failures.
                _ = task.Exception;
                ((CancellationTokenSource)state!).Dispose();
            },
            closing,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        try
        {
            // The grace is the smaller of JobTimeout and 5 s: a 2 s timeout waits 4 s and a 60 s
            // one waits 65 s. Run cancels itself at JobTimeout, so its own failure normally
            // arrives first, and this wait only trips when the backend does not return.
            var grace = _options.JobTimeout < JobGrace ? _options.JobTimeout : JobGrace;
            return await work.WaitAsync(_options.JobTimeout + grace, stop).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Windows has not come back from the printer: the work is left behind and told to stop,
            // and the printer refuses new jobs until it has.
            Log("stopped: the job took too long, and Windows has not come back from the printer");
            // The work is recorded before it is cancelled, so a PrintAsync that starts meanwhile
            // already sees the printer as busy.
            Volatile.Write(ref _leftBehind, work);
            try
            {
                // Between the timeout and this call, the work may end and its continuation may
                // dispose the source.
                closing.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            return PrintOutcome.Failure(PrintMessages.JobTooSlow(_options.JobTimeout));
        }
        catch (OperationCanceledException)
        {
            // The client has gone or the printer is closing: the work is given a moment to stop.
            await Task.WhenAny(work, Task.Delay(CancelGrace)).ConfigureAwait(false);
            // The wait lasts at most CancelGrace, and the cancellation then reaches the caller
            // whether or not the work has stopped.
            throw;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancels the linked token of every running job, and later calls to PrintAsync throw.
        _closed.Cancel();
    }

    /// <summary>Prints the document on the calling thread: checks the queue, chooses the setup, takes pages from the budget and spools the pages.</summary>
    private PrintOutcome Run(string documentPath, PrintJobParameters settings, string title, int copies, CancellationToken closing)
    {
        // The backend sets this through the request's callback once the job has started, and Undo
        // uses it to choose between giving pages back and deleting the output file.
        var started = false;
        PrintAllowance? allowance = null;

        try
        {
            // The job timeout runs on a source of its own, so the catch below can tell it apart
            // from the caller or Dispose by looking at closing.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(closing);
            timeout.CancelAfter(_options.JobTimeout);
            var token = timeout.Token;

            // Run has a thread of its own, so blocking on the open holds no pool thread that the
            // caller needs.
            var source = PdfSource.OpenAsync(documentPath, _options, _breaker, token, _start).GetAwaiter().GetResult();
            Log($"document: {source.Pages.Count} pages");

            var queue = _backend.ReadQueue(_name);
            // The token is checked after each backend call, since those calls take none.
            token.ThrowIfCancellationRequested();
            if (!queue.Exists)
            {
                throw new PrintRefusedException("the printer is not there any more");
            }

            var (refused, state) = PrinterStatus.Describe(queue.Status, queue.Attributes);
            Log("queue: port " + queue.Port + ", " + state);
            if (refused)
            {
                throw new PrintRefusedException(state);
            }

            // Unless OutputFile is set, FILE: and PORTPROMPT: queues are refused before anything
            // is spooled, because they would ask for a file name when they print.
            if (_options.OutputFile is null && AsksForFile(queue.Port))
            {
                throw new PrintRefusedException("the printer asks for a file name when it prints, and none is set for it");
            }

            // Traits that cannot be read count as the printer being gone, which also raises Failed
            // below.
            var traits = _backend.ReadTraits(_name) ?? throw new PrintRefusedException("the printer is not there any more");
            token.ThrowIfCancellationRequested();

            var setup = PrinterSetupChooser.Choose(settings, copies, traits);
            foreach (var note in setup.Notes)
            {
                Log(note);
            }

            var budget = _options.Budget ?? PrintBudget.Process;
            // The product is a long so it cannot overflow: 12 pages and 3 copies take 36 pages in
            // one go.
            var pages = (long)source.Pages.Count * copies;
            // TryTake gives null when fewer pages are left than asked, and nothing is taken then.
            allowance = budget.TryTake(pages)
                ?? throw new PrintRefusedException(PrintMessages.OverTheBudget(pages, budget.PagesLeft, budget.PagesPerHour));

            var request = new PrintRequest(
                _name,
                PrintTitle.Clean(title),
                _options.OutputFile,
                setup,
                token,
                () => started = true,
                Log);

            // The page source gets the same token, so the job timeout reaches rendering as well as
            // spooling.
            _backend.Print(request, new PdfPageSource(source, setup, _options, token, Log));
            Log("the document is with the printer");
            return PrintOutcome.Success;
        }
        catch (PrintRefusedException e)
        {
            Log("refused: " + e.Text);
            Undo();

            // Only these two texts, compared exactly, take the printer away from the session, and
            // any other refusal fails just this job.
            if (e.Text is "the printer is not there any more"
                or "the PDF renderer of this PC is busy with documents that did not end: close the program and start it again to print")
            {
                RaiseFailed(e.Text);
            }

            return PrintOutcome.Failure(e.Text);
        }
        catch (OperationCanceledException)
        {
            Undo();
            // A cancelled closing token means the client went or Dispose ran, and the exception
            // goes up to PrintAsync; otherwise only the job's own timeout fired.
            if (closing.IsCancellationRequested)
            {
                throw;
            }

            Log("stopped: the job took too long");
            return PrintOutcome.Failure(PrintMessages.JobTooSlow(_options.JobTimeout));
        }
        catch (Exception e)
        {
            // Any other error becomes a general failure, and its type and message go only to the
            // log.
            Log($"failed: {e.GetType().Name}: {e.Message}");
            Undo();
            return PrintOutcome.Failure("the printer could not print the document");
        }

        // A job that never started gives its pages back to the budget.
        void Undo()
        {
            Abandon(started);
            if (!started)
            {
                // A job the backend has started keeps its pages spent.
                allowance?.GiveBack();
            }
        }
    }

    /// <summary>What happens to a job that did not end well: once it has started, the file it was printing into goes.</summary>
    private void Abandon(bool started)
    {
        // Only a started job with an output file has a file to delete.
        if (started && _options.OutputFile is { } file)
        {
            var retried = Stopwatch.StartNew();

            // Tries every 100 ms for up to 10 s, about a hundred attempts, and then leaves the
            // file in place with a log line.
            while (true)
            {
                try
                {
                    File.Delete(file);
                    break;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Antivirus and indexing can hold the file for seconds at a time.
                    if (retried.Elapsed >= AbandonTime)
                    {
                        Log($"the file {file} could not be deleted");
                        break;
                    }

                    Thread.Sleep(AbandonRetry);
                }
            }
        }
    }

    /// <summary>Tells the session to let go of the printer: the first time only.</summary>
    private void RaiseFailed(string text)
    {
        // The exchange makes the first caller the only one to raise the event, even when jobs fail
        // concurrently.
        if (Interlocked.Exchange(ref _failed, 1) == 0)
        {
            Failed?.Invoke(text);
        }
    }

    /// <summary>Writes a line to the host's log, if there is one.</summary>
    private void Log(string line)
    {
        try
        {
            // A throwing log callback is swallowed, so logging never changes a job's outcome.
            _options.Log?.Invoke(line);
        }
        catch (Exception)
        {
            // Not wanted in the middle of a job.
        }
    }

    /// <summary>Whether the port makes the printer ask for a file name when it prints.</summary>
    private static bool AsksForFile(string port) =>
        port.Equals("PORTPROMPT:", StringComparison.OrdinalIgnoreCase)
        || port.Equals("FILE:", StringComparison.OrdinalIgnoreCase);
}
