/*
 * Prints a request's pages on a named Windows printer and reads that printer's queue state and
 * capabilities. For a print, paper and resolution are picked by index from the driver's own lists,
 * and copies, sides, colour and output file are written into the settings and logged. Then a
 * PrintDocument is run whose two handlers share the page counter and flags: QueryPageSettings
 * watches for cancellation and turns each page's settings to its orientation, and PrintPage reads
 * the sheet off the device context, asks for the page image and draws it. Handler failures are
 * kept and rethrown after printing. PageLayout holds the arithmetic for centring, shrinking,
 * turning and sizing a page for the sheet.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using DrawingPrint = System.Drawing.Printing;
using Galnevia.Client.Devices.Printing.Native;

namespace Galnevia.Client.Devices.Printing;

/// <summary>Prints through the ordinary print spooler.</summary>
/// <remarks>
/// The sheet is asked of the printer itself rather than assumed. Every page is centred on the
/// whole sheet, kept inside what is printable, and made smaller where it would not fit there.
/// </remarks>
internal sealed class GdiPrintBackend : IPrintBackend
{
    /// <summary>
    /// The class keeps no state of its own beyond constants, so this one instance serves every
    /// caller.
    /// </summary>
    public static GdiPrintBackend Instance { get; } = new();

    /// <summary>
    /// Win32 error codes, compared against what the spooler reports.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int ErrorInvalidPrinterName = 1801;

    public QueueState ReadQueue(string printerName)
    {
        (SpoolerQueue? printer, int failure) = WinSpool.ReadQueue(printerName);
        // Only an unknown printer name gives false; any other failure to read the queue still
        // gives true, with status and attributes of zero and an empty port.
        return printer is { } queue
            ? new QueueState(true, queue.Status, queue.Attributes, queue.Port)
            : new QueueState(failure != ErrorInvalidPrinterName, 0, 0, string.Empty);
    }

    public PrinterTraits? ReadTraits(string printerName)
    {
        // A fresh settings object each call, so one printer's answers never carry over to another.
        var settings = new DrawingPrint.PrinterSettings { PrinterName = printerName };
        // Null where the name did not take.
        return Exists(settings, printerName) ? TraitsOf(settings) : null;
    }

    public void Print(PrintRequest request, IPageSource pages)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(pages);

        var settings = new DrawingPrint.PrinterSettings { PrinterName = request.PrinterName };
        // Checked first, so nothing is applied to a printer that has already gone.
        if (!Exists(settings, request.PrinterName))
            throw new PrintRefusedException("the printer is not there any more");

        // Both are picked before anything is applied; null leaves the driver's own choice in
        // place.
        DrawingPrint.PaperSize? paper = PickPaper(settings, request.Setup);
        DrawingPrint.PrinterResolution? resolution = PickResolution(settings, request.Setup);
        // Set aside before printing, because the spooler puts the job in under its own number and
        // in its own time, and having to go and look the job up again afterwards is just somewhere
        // for the answer to be wrong.
        uint before = SpoolerJobs.HighestId(WinSpool.EnumerateJobs(request.PrinterName));

        // Copies, sides and output file go on the printer settings first; the page settings
        // follow, so the log describes both together.
        ApplyToPrinter(settings, request);
        ApplyToPage(settings.DefaultPageSettings, settings, request.Setup, paper, resolution);
        request.Log(Describe(request.Setup, paper, resolution));

        // Right below it, so what the log calls the settings is what the printer was given.
        using var document = new DrawingPrint.PrintDocument();
        document.PrinterSettings = settings;
        document.DocumentName = request.DocumentName;
        // No window: this is a service, and there is no one at it to look at one.
        document.PrintController = new DrawingPrint.StandardPrintController();
        // The origin is the corner of the printable area, which is what the placing is measured from.
        document.OriginAtMargins = false;
        // Applied again to the document's own default page settings, so pages start from the
        // chosen paper, colour and resolution whichever defaults they are built from.
        ApplyToPage(document.DefaultPageSettings, settings, request.Setup, paper, resolution);

        // The next page to print, shared by both handlers: QueryPageSettings reads it to turn the
        // page, and PrintPage moves it on only after a page has been drawn.
        int index = 0;
        // Lets Started fire once, at the first page, and never again.
        bool started = false;
        bool aborted = false;
        // Exceptions are caught inside the handlers and kept here, cancelling the job, and are
        // rethrown once Print has returned.
        Exception? failure = null;

        // Raised before each PrintPage, so the page settings it changes are the ones that page
        // prints with.
        document.QueryPageSettings += (_, settingsArgs) =>
        {
            try
            {
                if (!started)
                {
                    started = true;
                    request.Started?.Invoke();
                }
                // This is asked of every page like any other, so when someone has said stop there
                // is nothing after the page that is printing now.
                if (request.Token.IsCancellationRequested)
                {
                    aborted = true;
                    // Cancelling here ends the document before the next page is drawn.
                    settingsArgs.Cancel = true;
                }
                else if (index < pages.PageCount && settingsArgs.PageSettings.Landscape != pages.IsLandscape(index))
                {
                    // Turned here because PrintPage only ever keeps the settings the page was given,
                    // so the turning has to be written into them before the page takes.
                    settingsArgs.PageSettings.Landscape = pages.IsLandscape(index);
                }
            }
            catch (Exception thrown)
            {
                failure = thrown;
                settingsArgs.Cancel = true;
            }
        };

        // Print runs this loop on the calling thread, so the locals it writes are settled by the
        // time Print returns.
        document.PrintPage += (_, pageArgs) =>
        {
            try
            {
                if (request.Token.IsCancellationRequested)
                {
                    aborted = true;
                    pageArgs.Cancel = true;
                    return;
                }
                Graphics graphics = pageArgs.Graphics
                    ?? throw new InvalidOperationException("The printer gave no surface to draw on.");
                // Read for every page, because a turned page gives the device context a different
                // width and height.
                SheetGeometry sheet = ReadSheet(graphics);
                using PageImage? page = pages.GetImage(index, sheet);
                // Asked again once the page is made, since making it can take a while.
                if (request.Token.IsCancellationRequested)
                {
                    aborted = true;
                    pageArgs.Cancel = true;
                    return;
                }
                // The printer gives the surface already turned, because QueryPageSettings turned
                // the page settings, so the safe area measured above is the one that is used here.
                Draw(graphics, page);
                // With three pages: after page 0, one is less than three and more follow; after
                // page 2, three is not less than three and the document ends.
                pageArgs.HasMorePages = ++index < pages.PageCount;
            }
            catch (Exception thrown)
            {
                failure = thrown;
                pageArgs.Cancel = true;
            }
        };

        try
        {
            document.Print();
        }
        // Refused outright rather than treated as a page that failed: the spooler understood the
        // job and turned it away, so there is nothing to say wedged or broken about, and the same
        // job can be put in again as soon as someone has looked at the reason.
        catch (DrawingPrint.InvalidPrinterException)
        {
            throw new PrintRefusedException("the printer is not there any more");
        }
        catch (ExternalException thrown)
        {
            // A Win32Exception carries the Windows error in NativeErrorCode; any other
            // ExternalException is read by its ErrorCode.
            int code = thrown is Win32Exception win32 ? win32.NativeErrorCode : thrown.ErrorCode;
            throw new PrintRefusedException(
                code == ErrorAccessDenied
                    ? "Windows does not let this user print on the printer"
                    : "Windows did not start the job on the printer");
        }

        // A failure in a handler takes precedence over cancellation, and is rethrown with its own
        // stack trace.
        if (failure != null)
            ExceptionDispatchInfo.Capture(failure).Throw();
        // Seen separately, so that someone taking their own job back is not counted as the job
        // having gone wrong on it.
        if (aborted)
            throw new OperationCanceledException(request.Token);
        // Stopped only once every page was already spooled: what the document put in the queue is
        // taken straight back out of it.
        if (request.Token.IsCancellationRequested)
        {
            // Only reached when cancellation came after Print had finished without cutting any
            // page short.
            TakeBack(request, before);
            throw new OperationCanceledException(request.Token);
        }
    }

    /// <summary>Takes out of the queue what the document left behind somewhere it was not wanted.</summary>
    private static void TakeBack(PrintRequest request, uint baseline)
    {
        // The jobs SpoolerJobs.Ours picks from the queue as it is now, given the highest id
        // recorded before printing, the document name and the current user.
        foreach (uint id in SpoolerJobs.Ours(
                     WinSpool.EnumerateJobs(request.PrinterName),
                     baseline, request.DocumentName, Environment.UserName))
        {
            // A job that will not go is logged and left, and the rest are still tried; nothing is
            // thrown here.
            request.Log(WinSpool.DeleteJob(request.PrinterName, id)
                ? $"took job {id} back from the queue"
                : $"job {id} could not be taken back from the queue");
        }
    }

    private static bool Exists(DrawingPrint.PrinterSettings settings, string printerName)
    {
        try
        {
            // A name that is not known leaves the settings invalid, and the name is compared
            // without regard to case.
            return settings.IsValid
                && string.Equals(settings.PrinterName, printerName, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is DrawingPrint.InvalidPrinterException or ExternalException)
        {
            // A driver that throws while being asked is treated as no printer at all.
            return false;
        }
    }

    /// <summary>
    /// Each question goes through Ask on its own, so one the driver refuses does not lose the
    /// others. Paper sizes keep the driver's hundredths of an inch.
    /// </summary>
    private static PrinterTraits TraitsOf(DrawingPrint.PrinterSettings settings) => new()
    {
        CanDuplex = Ask(() => settings.CanDuplex, false),
        SupportsColour = Ask(() => settings.SupportsColor, false),
        Papers = Ask(() => settings.PaperSizes.Cast<DrawingPrint.PaperSize>()
            .Select(paper => new TraitPaper(paper.PaperName, paper.Width, paper.Height))
            .ToList(), []),
        Resolutions = Ask(() => settings.PrinterResolutions.Cast<DrawingPrint.PrinterResolution>()
            .Select(resolution => new TraitResolution(resolution.Kind, resolution.X, resolution.Y))
            .ToList(), []),
    };

    /// <summary>
    /// The driver's answer to a question, or the fallback where the printer or its driver refuses
    /// to give one.
    /// </summary>
    private static T Ask<T>(Func<T> question, T otherwise)
    {
        // Only the three exception types below are turned into the fallback; anything else still
        // reaches the caller.
        try
        {
            return question();
        }
        catch (Exception ex) when (ex is DrawingPrint.InvalidPrinterException or ExternalException or InvalidOperationException)
        {
            return otherwise;
        }
    }

    /// <summary>
    /// An index outside the driver's list, or a driver that will not give the list, gives null
    /// rather than an error.
    /// </summary>
    private static DrawingPrint.PaperSize? PickPaper(DrawingPrint.PrinterSettings settings, PrinterSetup setup) =>
        setup.PaperIndex is not { } index ? null
        : Ask(() => index >= 0 && index < settings.PaperSizes.Count ? settings.PaperSizes[index] : null, null);

    private static DrawingPrint.PrinterResolution? PickResolution(DrawingPrint.PrinterSettings settings, PrinterSetup setup) =>
        setup.ResolutionIndex is not { } index ? null
        : Ask(() => index >= 0 && index < settings.PrinterResolutions.Count ? settings.PrinterResolutions[index] : null, null);

    /// <summary>Applied to the printer: the number of copies, the sides of the paper and the output file.</summary>
    private static void ApplyToPrinter(DrawingPrint.PrinterSettings settings, PrintRequest request)
    {
        var setup = request.Setup;
        // Copies is a short; 0 becomes 1 and 100000 becomes 32767.
        settings.Copies = (short)Math.Clamp(setup.Copies, 1, 32_767);
        settings.Collate = setup.Collate;

        // Both sides only where the printer can do them; one side is always possible.
        if (setup.Duplex is { } duplex
            && (duplex == DrawingPrint.Duplex.Simplex || Ask(() => settings.CanDuplex, false)))
        {
            settings.Duplex = duplex;
        }
        if (request.OutputFile is { } file)
        {
            // Creates the folder for the output file where it is not there already.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            settings.PrintToFile = true;
            settings.PrintFileName = file;
        }
    }

    /// <summary>The settings of the page about to be printed.</summary>
    private static void ApplyToPage(
        DrawingPrint.PageSettings page, DrawingPrint.PrinterSettings settings, PrinterSetup setup,
        DrawingPrint.PaperSize? paper, DrawingPrint.PrinterResolution? resolution)
    {
        if (paper != null)
            page.PaperSize = paper;
        // Black and white is always applied; colour is applied only where the printer says it
        // supports it, otherwise the driver's own choice stands.
        if (setup.Colour is { } colour && (!colour || Ask(() => settings.SupportsColor, false)))
            page.Color = colour;
        if (resolution != null)
            page.PrinterResolution = resolution;
    }

    /// <summary>
    /// Written in the invariant culture, for example "settings: copies 2 collated, paper A4, sides
    /// Vertical, colour black and white, resolution high".
    /// </summary>
    private static string Describe(
        PrinterSetup setup, DrawingPrint.PaperSize? paper, DrawingPrint.PrinterResolution? resolution) =>
        string.Create(CultureInfo.InvariantCulture,
            $"settings: copies {setup.Copies}{(setup.Collate ? " collated" : "")}, " +
            $"paper {paper?.PaperName ?? "the printer's own"}, " +
            $"sides {setup.Duplex?.ToString() ?? "the printer's own"}, " +
            $"colour {(setup.Colour is { } colour ? colour ? "colour" : "black and white" : "the printer's own")}, " +
            $"resolution {(resolution == null ? "the printer's own" : resolution.Kind == DrawingPrint.PrinterResolutionKind.Custom ? $"{resolution.X} x {resolution.Y} dpi" : resolution.Kind.ToString().ToLowerInvariant())}");

    /// <summary>The sheet, read off the printer once the settings are in effect.</summary>
    private static SheetGeometry ReadSheet(Graphics graphics)
    {
        // The graphics must not be drawn on while its handle is held, so the handle is released in
        // finally, before Draw.
        nint hdc = graphics.GetHdc();
        try
        {
            // HORZRES and VERTRES are the printable area in device units; PHYSICALWIDTH and
            // PHYSICALHEIGHT are the whole sheet.
            var printable = new Size(
                Gdi32.GetDeviceCaps(hdc, Gdi32.HorizontalResolution),
                Gdi32.GetDeviceCaps(hdc, Gdi32.VerticalResolution));
            var sheet = new Size(
                Gdi32.GetDeviceCaps(hdc, Gdi32.PhysicalWidth),
                Gdi32.GetDeviceCaps(hdc, Gdi32.PhysicalHeight));
            var offset = new Point(
                Gdi32.GetDeviceCaps(hdc, Gdi32.PhysicalOffsetX),
                Gdi32.GetDeviceCaps(hdc, Gdi32.PhysicalOffsetY));
            double dpiX = Gdi32.GetDeviceCaps(hdc, Gdi32.LogicalPixelsX);
            double dpiY = Gdi32.GetDeviceCaps(hdc, Gdi32.LogicalPixelsY);
            // A zero from the driver means it gave no answer, and nothing sensible can be placed
            // on that.
            if (printable.Width < 1 || printable.Height < 1 || dpiX < 1 || dpiY < 1)
                throw new InvalidOperationException("The printer did not say how large its sheet is.");
            // A printer whose sheet is said to be smaller than its printable area is taken to have
            // no margins, so the printable area is the whole of the sheet.
            if (sheet.Width < printable.Width || sheet.Height < printable.Height)
            {
                sheet = printable;
                offset = Point.Empty;
            }
            return new SheetGeometry(sheet.Width, sheet.Height, offset.X, offset.Y,
                printable.Width, printable.Height, dpiX, dpiY);
        }
        finally
        {
            graphics.ReleaseHdc(hdc);
        }
    }

    /// <summary>Draws a page image at its place on the sheet.</summary>
    private static void Draw(Graphics graphics, PageImage image)
    {
        // Pixels, so the destination rectangle is read in device units, measured from the corner
        // of the printable area.
        graphics.PageUnit = GraphicsUnit.Pixel;
        // Smoothed, so a page the printer does not hold pixel for pixel is scaled without jagged edges.
        graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
        // Pixel centres at half offsets, so bilinear scaling does not cut off half of the bitmap's
        // outer pixels at the edges of the destination.
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        // The whole bitmap is mapped onto the destination, so its own size only decides how much
        // it is stretched or shrunk.
        graphics.DrawImage(image.Bitmap, image.Destination,
            0, 0, image.Bitmap.Width, image.Bitmap.Height, GraphicsUnit.Pixel);
    }
}

/// <summary>What the page is given to print on, read off the printer as GDI defines each one.</summary>
/// <param name="SheetWidth">PHYSICALWIDTH: the width of the whole sheet, margins and all, in device units.</param>
/// <param name="PrintableWidth">HORZRES: the width of the printable area, in device units.</param>
/// <param name="OffsetX">PHYSICALOFFSETX: how far the printable area starts from the left of the sheet.</param>
/// <param name="DpiX">LOGPIXELSX: device units per inch across the sheet.</param>
internal readonly record struct SheetGeometry(
    int SheetWidth, int SheetHeight,
    int OffsetX, int OffsetY,
    int PrintableWidth, int PrintableHeight,
    double DpiX, double DpiY);

/// <summary>Where the pages fit onto the sheet, and that they are not more of the printer's memory than the room asked.</summary>
internal static class PageLayout
{
    /// <summary>Device independent units to the inch, as GDI+ counts them everywhere else.</summary>
    public const double DipsPerInch = 96.0;

    /// <summary>Two scales this close have to decide for themselves rather than by a whisker of ours.</summary>
    private const double SameScale = 1e-9;

    /// <summary>
    /// Where a page goes on a sheet. Nothing is ever placed outside the printable area.
    /// </summary>
    /// <remarks>
    /// Centred on the whole sheet rather than on its printable area, and kept inside the printable
    /// area. A page is never made larger, and is made smaller where it does not fit. It is turned a
    /// quarter only where that lets it be printed larger.
    /// </remarks>
    public static PagePlacement Fit(double pageWidthDip, double pageHeightDip, SheetGeometry sheet)
    {
        // NaN, infinity, zero and negative sizes are all refused.
        if (!double.IsFinite(pageWidthDip) || !double.IsFinite(pageHeightDip) || pageWidthDip <= 0 || pageHeightDip <= 0)
            throw new ArgumentOutOfRangeException(nameof(pageWidthDip), "A page has a size.");
        if (sheet.PrintableWidth < 1 || sheet.PrintableHeight < 1
            || sheet.SheetWidth < 1 || sheet.SheetHeight < 1
            || sheet.DpiX <= 0 || sheet.DpiY <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sheet), "A sheet has an area to print on.");
        }

        // How wide a page centred on the sheet can be either way ...
        double availableWidth = Room(sheet.SheetWidth, sheet.OffsetX, sheet.PrintableWidth);
        // For a sheet 5100 wide with offset 100 and printable 4900, both sides of the middle give
        // 2450, so the room is 4900.
        double availableHeight = Room(sheet.SheetHeight, sheet.OffsetY, sheet.PrintableHeight);
        // ... and the page in device units, as it is and turned.
        var inches = new SizeF(
            (float)(pageWidthDip / DipsPerInch * sheet.DpiX),
            (float)(pageHeightDip / DipsPerInch * sheet.DpiY));
        var turned = new SizeF(
            (float)(pageHeightDip / DipsPerInch * sheet.DpiX),
            (float)(pageWidthDip / DipsPerInch * sheet.DpiY));
        // A Letter page of 816 by 1056 at 600 dpi is 5100 by 6600; with room of 4900 by 6400 it
        // scales by min(0.961, 0.970) = 0.961 as it is and by 0.742 turned, so it stays upright.
        double unturned = ScaleFor(inches, availableWidth, availableHeight);
        double beside = ScaleFor(turned, availableWidth, availableHeight);

        // Turned only where that lets it be printed larger.
        bool rotated = beside > unturned + SameScale;
        SizeF drawn = rotated ? turned : inches;
        // Never larger than the page itself, and smaller where it does not fit.
        double scale = rotated ? beside : unturned;
        // Clamped so rounding cannot take the page past the printable area or below one unit; the
        // example gives 4900 by 6341.
        int width = Math.Clamp((int)Math.Round(drawn.Width * scale), 1, sheet.PrintableWidth);
        int height = Math.Clamp((int)Math.Round(drawn.Height * scale), 1, sheet.PrintableHeight);

        // Middle of the sheet, relative to the corner of the printable area.
        int left = Math.Clamp(
            (int)Math.Round(sheet.SheetWidth / 2.0 - width / 2.0 - sheet.OffsetX),
            0, sheet.PrintableWidth - width);
        // In the example, 3300 - 3170.5 - 100 rounds to 30, inside 0 to 59; left comes to 0,
        // inside 0 to 0.
        int top = Math.Clamp(
            (int)Math.Round(sheet.SheetHeight / 2.0 - height / 2.0 - sheet.OffsetY),
            0, sheet.PrintableHeight - height);
        return new PagePlacement(new Rectangle(left, top, width, height), rotated, scale);
    }

    /// <summary>
    /// The size a placed page is rendered at: the size it takes on the printer, in the page's own
    /// orientation, no finer than <paramref name="maxDpi"/>, and cut down in proportion where four
    /// bytes a pixel would come to more than <paramref name="maxBytes"/>.
    /// </summary>
    public static Size RenderSize(PagePlacement placement, SheetGeometry sheet, int maxDpi, long maxBytes)
    {
        // Destination is in device units and in the sheet's orientation.
        double width = placement.Destination.Width;
        double height = placement.Destination.Height;
        // Back into the page's own orientation, so that the density along each side is the one
        // the page is drawn with.
        if (placement.Rotated)
            (width, height) = (height, width);
        // A page turned a quarter runs along the sheet's other axis, so its dots per inch swap as
        // well.
        double dpiX = placement.Rotated ? sheet.DpiY : sheet.DpiX;
        double dpiY = placement.Rotated ? sheet.DpiX : sheet.DpiY;
        // A limit above the device's own density leaves the side alone; nothing is made finer than
        // the printer prints.
        width *= Math.Min(1.0, maxDpi / dpiX);
        height *= Math.Min(1.0, maxDpi / dpiY);

        // Four bytes a pixel, one each for the three colours and alpha.
        double bytes = width * height * 4;
        if (bytes > maxBytes)
        {
            // Kept in the page's own shape, so the relative resolution along the two directions is
            // what was worked out rather than skewed by a tighter side-to-side cut than the other.
            double cut = Math.Sqrt(maxBytes / bytes);
            // Rounded down, so the product of the two sides stays within the limit.
            width = Math.Floor(width * cut);
            height = Math.Floor(height * cut);
        }
        // Never below one pixel either way.
        return new Size(Math.Max(1, (int)Math.Round(width)), Math.Max(1, (int)Math.Round(height)));
    }

    /// <summary>
    /// Twice the distance from the middle of the sheet to the nearer edge of the printable area,
    /// which is as wide as a page centred on the sheet can be. Where the printable area does not
    /// reach across the middle, the whole of the printable area.
    /// </summary>
    private static double Room(int sheet, int offset, int printable)
    {
        double middle = sheet / 2.0;
        // Where the printable area does not reach across the middle, one side goes negative:
        // offset 3000 and printable 1000 on a 5100 sheet give -900, and the whole printable area
        // is used instead.
        double room = 2.0 * Math.Min(middle - offset, offset + printable - middle);
        return room < 1 ? printable : room;
    }

    /// <summary>
    /// The largest a page of this size may be shown. A page that fits is never made bigger,
    /// however much room the printer has for it.
    /// </summary>
    private static double ScaleFor(SizeF size, double availableWidth, double availableHeight) =>
        Math.Min(1.0, Math.Min(availableWidth / size.Width, availableHeight / size.Height));
}
