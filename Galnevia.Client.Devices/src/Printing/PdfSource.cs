/*
 * Checks a PDF on this PC on disk and through Windows.Data.Pdf, then draws its pages one at a time
 * into bitmaps of a requested pixel size. OpenAsync works in stages: path and length on disk, the
 * PDF marker in the first bytes, loading by the Windows renderer, then ScanPages over every page's
 * size. Each failed stage becomes a PrintRefusedException. RenderAsync asks for a BMP in memory
 * under one time limit per page, draws again once when the result misses the RenderScale estimate,
 * and scales the picture with ToSize when it is not exactly the size asked for. The RenderBreaker
 * passed in is checked before both opening and drawing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Buffer = System.Buffer;
using Size = System.Drawing.Size;

namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// A PDF document on this computer, opened through Windows' own PDF renderer, whose pages are drawn
/// one at a time as bitmaps for printing.
/// </summary>
/// <remarks>
/// A page is rendered into an in-memory stream as a BMP and read back from it as a bitmap. A renderer
/// that does not stop within its time sticks the <see cref="RenderBreaker"/>, so no further page is
/// drawn until it ends.
/// </remarks>
internal sealed class PdfSource
{
    /// <summary>How much of the front of a file is read first, to know what it is.</summary>
    private const int HeaderWindow = 1024;
    /// <summary>The error a document with a password is refused with, instead of read.</summary>
    private const int WrongPassword = unchecked((int)0x8007052B);
    /// <summary>
    /// Every RenderAsync takes its page from this document by index; Pages was filled from the same
    /// document, so an index below Pages.Count is a page it has.
    /// </summary>
    private readonly PdfDocument _document;
    private readonly WindowsPrinterOptions _options;
    private readonly RenderBreaker _breaker;
    /// <summary>
    /// Starts one draw of a page into a stream. It is StartWindowsRender unless OpenAsync was given
    /// a starter, and its Cancel is what the time limit calls.
    /// </summary>
    private readonly RenderStarter _start;
    /// <summary>
    /// Turns a requested pixel size into the size asked of the renderer; each draw reads its
    /// Current and reports what came out through Learn.
    /// </summary>
    private readonly RenderScale _scale;

    /// <summary>How long to let a page carry on after its time is up, when it gives no answer on being stopped.</summary>
    private static readonly TimeSpan CancelGrace = TimeSpan.FromSeconds(2);

    private PdfSource(PdfDocument document, PdfPageInfo[] pages, WindowsPrinterOptions options,
        RenderBreaker breaker, RenderStarter start, RenderScale scale)
    {
        _document = document;
        Pages = pages;
        _options = options;
        _breaker = breaker;
        _start = start;
        _scale = scale;
    }

    /// <summary>One entry per page, in order.</summary>
    public IReadOnlyList<PdfPageInfo> Pages { get; }

    /// <summary>
    /// Opens the document at <paramref name="path"/>, unless the renderer is stuck (see
    /// <see cref="RenderBreaker"/>), the file is missing, larger than
    /// <see cref="WindowsPrinterOptions.MaxDocumentBytes"/>, not a PDF, protected by a password, has no
    /// pages or more than <see cref="WindowsPrinterOptions.MaxPages"/>, or has a page whose sides are
    /// outside <see cref="WindowsPrinterOptions.MinPageSideMillimetres"/> and
    /// <see cref="WindowsPrinterOptions.MaxPageSideMillimetres"/>; each of these is refused with a
    /// <see cref="PrintRefusedException"/>.
    /// </summary>
    public static async Task<PdfSource> OpenAsync(
        string path, WindowsPrinterOptions options, RenderBreaker breaker, CancellationToken cancellationToken,
        RenderStarter? start = null, RenderScale? scale = null)
    {
        // These run before any try, so bad arguments reach the caller as argument exceptions
        // rather than as a refusal.
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(breaker);

        // Checked first, so no file is touched while a stuck render holds the breaker.
        if (breaker.IsOpen)
        {
            throw new PrintRefusedException("the PDF renderer of this PC is busy with documents that did not end: " +
                "close the program and start it again to print");
        }

        string full;
        try
        {
            // The full path is kept for the StorageFile lookup below; a malformed path throws here
            // and is caught below as unreadable.
            full = Path.GetFullPath(path);
            FileInfo file = new(full);
            if (!file.Exists)
            {
                throw new PrintRefusedException("the document is not there");
            }
            // The length is checked before any byte is read, so an oversized file is never opened.
            if (file.Length > options.MaxDocumentBytes)
            {
                throw new PrintRefusedException(PrintMessages.DocumentTooLarge(file.Length, options.MaxDocumentBytes));
            }
            // HasPdfHeader opens the file itself, so its IO errors also land in the catch below.
            if (!HasPdfHeader(full))
            {
                throw new PrintRefusedException("the document is not a PDF, or it is damaged");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new PrintRefusedException("the document cannot be read");
        }

        PdfDocument document;
        IRandomAccessStream? stream = null;
        try
        {
            // WaitAsync only stops the wait. The OperationCanceledException it throws matches none
            // of the catches below, so it reaches the caller unchanged.
            StorageFile file = await StorageFile.GetFileFromPathAsync(full).AsTask().WaitAsync(cancellationToken).ConfigureAwait(false);
            stream = await file.OpenReadAsync().AsTask().WaitAsync(cancellationToken).ConfigureAwait(false);
            // Once loading has started, the stream is disposed when the loading ends, even when the
            // wait for it is cancelled first.
            Task<PdfDocument> loading = PdfDocument.LoadFromStreamAsync(stream).AsTask();
            // The stream passes to the continuation here; stream is set to null so the finally
            // below does not dispose it while loading may still read it.
            IRandomAccessStream loaded = stream;
            stream = null;
            // Reading task.Exception marks a failed load as observed, because after a cancelled
            // wait nothing else awaits the loading task.
            loading.ContinueWith(static (task, state) =>
                {
                    _ = task.Exception;
                    ((IDisposable)state!).Dispose();
                }, loaded, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // A loader failure comes out of this await as a COMException, which the catches below
            // sort into a password or a damaged file.
            document = await loading.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (COMException ex) when (ex.HResult == WrongPassword)
        {
            throw new PrintRefusedException("the document is protected by a password");
        }
        catch (COMException)
        {
            // Any other COMException from finding, opening or loading the file is taken as a
            // damaged PDF.
            throw new PrintRefusedException("the document is not a PDF, or it is damaged");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            throw new PrintRefusedException("the document cannot be read");
        }
        finally
        {
            // stream is still set only when the failure came between OpenReadAsync and the
            // hand-off; after that the continuation owns it.
            stream?.Dispose();
        }

        // A document the loader accepted can still report a password; it is refused the same way.
        if (document.IsPasswordProtected)
        {
            throw new PrintRefusedException("the document is protected by a password");
        }

        // ScanPages runs before the source is built, so a page refusal leaves no PdfSource. A
        // caller-supplied starter gets its own RenderScale built from 1 instead of
        // RenderScale.Process.
        return new PdfSource(document, ScanPages(document, options, cancellationToken), options, breaker,
            start ?? StartWindowsRender, scale ?? (start is null ? RenderScale.Process : new RenderScale(1d)));
    }

    /// <summary>
    /// Draws the page at <paramref name="index"/> as a picture of <paramref name="size"/>, or throws.
    /// A page that takes longer than <see cref="WindowsPrinterOptions.PageTimeout"/> is refused; a
    /// cancelled request ends with <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task<RenderedPage> RenderAsync(int index, Size size, CancellationToken cancellationToken)
    {
        // Argument checks sit outside the try, so they reach the caller as argument exceptions; a
        // picture with a zero or negative side is one of them.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Pages.Count);
        if (size.Width < 1 || size.Height < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(size), "A picture has a size.");
        }
        cancellationToken.ThrowIfCancellationRequested();

        // Checked before each page: an earlier page may have left the renderer stuck.
        if (_breaker.IsOpen)
        {
            throw new PrintRefusedException("the PDF renderer of this PC is busy with documents that did not end: " +
                "close the program and start it again to print");
        }

        PdfPage page;
        try
        {
            // A COMException here becomes a refusal. From the try below on, the finally owns the
            // page.
            page = _document.GetPage((uint)index);
        }
        catch (COMException)
        {
            throw new PrintRefusedException("a page could not be drawn");
        }

        // State for the finally: abandoned means the renderer still holds the page and the stream;
        // succeeded means picture and stream were handed to the result.
        InMemoryRandomAccessStream? stream = null;
        Bitmap? picture = null;
        Task? render = null;
        bool abandoned = false;
        bool succeeded = false;
        try
        {
            // The page's time limit runs on a linked source, so the caller's own cancellation can
            // still be told apart from it.
            using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One limit covers both draws of the page, not each draw.
            limit.CancelAfter(_options.PageTimeout);

            // Counts the draws of this page: 1, then 2 after a first miss.
            int drawing = 1;
            while (true)
            {
                // Checked at the top of the second draw as well, so a first draw that used up the
                // time does not start another.
                if (limit.IsCancellationRequested)
                {
                    throw StoppedException(index, cancellationToken);
                }

                // The renderer is asked for the size by the current estimate of its scale.
                RenderScale.Estimate scale = _scale.Current;
                Size units = scale.UnitsFor(size);
                // A fresh stream for each draw, so a second draw does not add to the BMP of the
                // first.
                stream = new InMemoryRandomAccessStream();
                // BMP is asked for because it is read back below with System.Drawing; the white
                // background fills what the page leaves empty.
                PdfPageRenderOptions options = new()
                {
                    DestinationWidth = (uint)units.Width,
                    DestinationHeight = (uint)units.Height,
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
                    BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId,
                };

                RenderOperation operation = _start(page, stream, options);
                render = operation.Completion;
                // Continuations run asynchronously, so setting the result inside the token
                // callback does not run the awaiting code on the cancelling thread.
                TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // When limit is already cancelled, Register runs the callback at once, and the
                // WhenAny below sees stopped already set.
                CancellationTokenRegistration registration =
                    limit.Token.Register(static state =>
                    {
                        (Action cancel, TaskCompletionSource stopped) = ((Action, TaskCompletionSource))state!;
                        stopped.TrySetResult();
                        // The wait ends whether or not the renderer takes being stopped.
                        try
                        {
                            cancel();
                        }
                        catch (Exception)
                        {
                        }
                    }, (operation.Cancel, stopped));
                // Disposing the registration after the wait keeps a later timeout from calling
                // Cancel on a draw that has already ended.
                using (registration)
                {
                    // render ending first falls through; stopped ending first means the time limit
                    // or the caller's token fired.
                    if (await Task.WhenAny(render, stopped.Task).ConfigureAwait(false) != render)
                    {
                        // The renderer gets a short grace to stop; one that does not is abandoned and
                        // the breaker stuck until it ends.
                        abandoned = !ReferenceEquals(
                            await Task.WhenAny(render, Task.Delay(CancelGrace)).ConfigureAwait(false), render);
                        if (abandoned)
                        {
                            // The finally below gives Release to a continuation on this render, so
                            // the breaker stays stuck until the render ends.
                            _breaker.Stick();
                        }
                        throw StoppedException(index, cancellationToken);
                    }
                    try
                    {
                        // Awaiting surfaces a fault from the draw; a draw that ended as cancelled,
                        // because Cancel came as it finished, is reported as stopped.
                        await render.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw StoppedException(index, cancellationToken);
                    }
                }

                // The render leaves the stream at its end; it is rewound so the BMP is read from
                // its first byte.
                stream.Seek(0);
                // System.Drawing needs the stream open for the bitmap's life, which is why an
                // exact-size picture leaves with its stream below.
                picture = new Bitmap(stream.AsStreamForRead());

                // Fits judges against the estimate this draw was made with; Learn then reports the
                // outcome whether it fitted or not, so the next Current can differ.
                bool fits = scale.Fits(units, picture.Size);
                _scale.Learn(scale, units, picture.Size);
                if (fits)
                {
                    break;
                }

                // A picture that does not fit is drawn once more with what was learned of the scale;
                // a second miss refuses the page.
                picture.Dispose();
                // Both are set to null so neither the finally nor the next draw disposes them
                // again.
                picture = null;
                stream.Dispose();
                stream = null;
                if (drawing == 2)
                {
                    throw new PrintRefusedException("a page could not be drawn");
                }
                drawing++;
            }

            RenderedPage result;
            // An exact-size picture is handed over with its stream, which the RenderedPage then
            // owns.
            if (picture.Size == size)
            {
                result = new RenderedPage(picture, stream);
            }
            else
            {
                // Any other size is scaled to the size asked for.
                result = new RenderedPage(ToSize(picture, size), null);
                // ToSize made an independent copy, so the drawn picture and its stream are no
                // longer needed.
                picture.Dispose();
                stream.Dispose();
            }
            // Tells the finally not to dispose what the result now holds.
            succeeded = true;
            return result;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or ExternalException or InvalidOperationException)
        {
            // ExternalException covers COMException and the errors GDI+ raises from new Bitmap.
            // OperationCanceledException is not listed, so cancellation passes through.
            throw new PrintRefusedException("a page could not be drawn");
        }
        finally
        {
            // stream is always set when abandoned is, because abandonment happens only after the
            // current draw's stream was made.
            if (abandoned && render is not null && stream is not null)
            {
                // The renderer still holds the page and the stream: both are released, and the
                // breaker with them, once it ends.
                render.ContinueWith(static (task, state) =>
                {
                    // Read to mark a failed render as observed, since nothing else awaits it once
                    // the page was refused.
                    _ = task.Exception;
                    (PdfPage page, InMemoryRandomAccessStream stream, RenderBreaker breaker) =
                        ((PdfPage, InMemoryRandomAccessStream, RenderBreaker))state!;
                    page.Dispose();
                    stream.Dispose();
                    breaker.Release();
                }, (page, stream, _breaker), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            else
            {
                // The page is released on every other path, success included; the result holds
                // only the bitmap and perhaps the stream.
                page.Dispose();
                if (!succeeded)
                {
                    // On failure the last picture and stream are released here; on success they
                    // belong to the result.
                    picture?.Dispose();
                    stream?.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Scales the picture to <paramref name="size"/> by nearest neighbour. Runs of adjacent columns
    /// are copied at once, and a row that maps to the same source row as the one before is copied
    /// from that row.
    /// </summary>
    private static unsafe Bitmap ToSize(Bitmap source, Size size)
    {
        // 32 bits per pixel, so each pixel is 4 bytes, as all the offsets below assume.
        Bitmap resized = new(size.Width, size.Height, PixelFormat.Format32bppRgb);
        try
        {
            // Locking with Format32bppRgb gives the source in that same 4-byte layout, so bytes
            // can be copied across as they are.
            System.Drawing.Imaging.BitmapData input = source.LockBits(
                new System.Drawing.Rectangle(System.Drawing.Point.Empty, source.Size),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                System.Drawing.Imaging.BitmapData output = resized.LockBits(
                    new System.Drawing.Rectangle(System.Drawing.Point.Empty, size),
                    ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                try
                {
                    // The columns as runs: within a run the source column moves along with the
                    // target column, so the whole run is copied at once.
                    List<(int FromFirst, int ToFirst, int Count)> columns = [];
                    for (int x = 0; x < size.Width; x++)
                    {
                        // Nearest takes the centre of target column x: for 6 source columns and 3
                        // targets it gives 1, 3 and 5.
                        int from = Nearest(x, size.Width, source.Width);
                        if (columns.Count > 0)
                        {
                            (int fromFirst, int toFirst, int count) = columns[^1];
                            // A run grows only when the target and the source column both move on
                            // by one from its end.
                            if (fromFirst + count == x && toFirst + count == from)
                            {
                                columns[^1] = (fromFirst, toFirst, count + 1);
                                continue;
                            }
                        }
                        columns.Add((x, from, 1));
                    }

                    // Rows are copied by this byte width, not by Stride, which may be larger
                    // because of padding.
                    long width = size.Width * 4L;
                    // Starting at -1 means the first row always reads from the source.
                    int fromY = -1;
                    for (int y = 0; y < size.Height; y++)
                    {
                        int from = Nearest(y, size.Height, source.Height);
                        // The offset is taken in long arithmetic, so a large bitmap's row offset
                        // cannot overflow int.
                        byte* target = (byte*)output.Scan0 + (long)y * output.Stride;
                        // A row read from the same source row as the one before is copied from
                        // the row already made.
                        if (from == fromY)
                        {
                            // The previous target row already holds this source row, scaled, so it
                            // is copied whole.
                            Buffer.MemoryCopy(target - output.Stride, target, width, width);
                            continue;
                        }

                        byte* source_ = (byte*)input.Scan0 + (long)from * input.Stride;
                        foreach ((int fromFirst, int toFirst, int count) in columns)
                        {
                            long length = count * 4L;
                            // Source offsets use the entry's second value and target offsets its
                            // first.
                            Buffer.MemoryCopy(source_ + toFirst * 4L, target + fromFirst * 4L, length, length);
                        }
                        fromY = from;
                    }
                }
                finally
                {
                    resized.UnlockBits(output);
                }
            }
            finally
            {
                source.UnlockBits(input);
            }
            return resized;
        }
        catch
        {
            // The unlocks have already run in the inner finallys; only the new bitmap is left to
            // release before rethrowing.
            resized.Dispose();
            throw;
        }
    }

    /// <summary>The source index nearest to the centre of target <paramref name="index"/>, when <paramref name="to"/> target items span <paramref name="from"/> source items.</summary>
    private static int Nearest(int index, int to, int from) =>
        (int)Math.Min(from - 1, ((2L * index + 1) * from) / (2L * to));

    /// <summary>Draws a page through Windows' own PDF renderer.</summary>
    private static RenderOperation StartWindowsRender(PdfPage page, IRandomAccessStream stream, PdfPageRenderOptions options)
    {
        // The WinRT action becomes a Task plus its own Cancel, the pair the time limit in
        // RenderAsync works with.
        IAsyncAction operation = page.RenderToStreamAsync(stream, options);
        return new RenderOperation(operation.AsTask(), operation.Cancel);
    }

    /// <summary>
    /// The caller's token decides which exception it is: without it, the page counts as too slow.
    /// The page number shown is index plus one, so index 0 is page 1.
    /// </summary>
    private Exception StoppedException(int index, CancellationToken cancellationToken) =>
        cancellationToken.IsCancellationRequested
            ? new OperationCanceledException(cancellationToken)
            : new PrintRefusedException(PrintMessages.PageTooSlow(index + 1, _options.PageTimeout));

    /// <summary>
    /// Reads the size of each page of an opened document, without drawing any, and refuses the
    /// document when it has no pages or more than <see cref="WindowsPrinterOptions.MaxPages"/>, or when
    /// a page's longer side is above <see cref="WindowsPrinterOptions.MaxPageSideMillimetres"/> or its
    /// shorter side below <see cref="WindowsPrinterOptions.MinPageSideMillimetres"/>.
    /// </summary>
    private static PdfPageInfo[] ScanPages(PdfDocument document, WindowsPrinterOptions options, CancellationToken cancellationToken)
    {
        uint count = document.PageCount;
        if (count == 0)
        {
            throw new PrintRefusedException("the document has no pages");
        }
        // Both checks come before any page is opened, so an overlong document is refused without a
        // page being read.
        if (count > options.MaxPages)
        {
            throw new PrintRefusedException(PrintMessages.TooManyPages(count, options.MaxPages));
        }

        // count is at most MaxPages here, which this cast relies on.
        PdfPageInfo[] pages = new PdfPageInfo[(int)count];
        for (int index = 0; index < pages.Length; index++)
        {
            // Checked once per page, because each page is opened to read its size.
            cancellationToken.ThrowIfCancellationRequested();
            Windows.Foundation.Size size;
            try
            {
                using PdfPage page = document.GetPage((uint)index);
                // The page is opened only to read Size and is disposed at once.
                size = page.Size;
            }
            catch (COMException)
            {
                throw new PrintRefusedException("the document is not a PDF, or it is damaged");
            }
            // The page's size is in DIPs, 96 to the inch of 25.4 mm.
            double width = size.Width / 96 * 25.4;
            // Example: a width of 816 DIPs is 816 / 96 × 25.4 = 215.9 mm.
            double height = size.Height / 96 * 25.4;
            // The longer side is held to the maximum and the shorter to the minimum, so a page
            // turned on its side is judged the same.
            double side = Math.Max(width, height);
            double other = Math.Min(width, height);
            // An infinite or NaN side is refused as too large and reported as double.MaxValue.
            if (!double.IsFinite(side) || side > options.MaxPageSideMillimetres)
            {
                throw new PrintRefusedException(PrintMessages.PageTooLarge(index + 1,
                    double.IsFinite(side) ? side : double.MaxValue, options.MaxPageSideMillimetres));
            }
            // Written as a negated >= so that NaN, which fails every comparison, is refused too.
            if (!(other >= options.MinPageSideMillimetres))
            {
                throw new PrintRefusedException(PrintMessages.PageTooSmall(index + 1,
                    double.IsFinite(other) ? other : 0, options.MinPageSideMillimetres));
            }
            // The sizes kept are in DIPs, as read, not in millimetres.
            pages[index] = new PdfPageInfo(size.Width, size.Height);
        }
        return pages;
    }

    /// <summary>Whether the PDF marker appears in the first bytes of the file; a document is never recognised by its name.</summary>
    private static bool HasPdfHeader(string path)
    {
        Span<byte> head = stackalloc byte[HeaderWindow];
        using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.None);
        // A file shorter than the window gives fewer bytes and no error; an empty file gives 0
        // bytes and so false.
        int read = file.ReadAtLeast(head, HeaderWindow, throwOnEndOfStream: false);
        // The marker may stand anywhere in the first 1024 bytes, not only at the very start.
        return head[..read].IndexOf("%PDF-"u8) >= 0;
    }
}
