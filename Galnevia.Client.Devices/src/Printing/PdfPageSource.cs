/*
 * Serves a PDF's pages to the printer one at a time. For each page it fits the page to the sheet,
 * picks a pixel size within the options' DPI and bitmap byte limits, logs the layout, and renders
 * synchronously. It then greys and turns the image as the setup and placement ask. The returned
 * PageImage takes ownership of the rendering.
 */
using System.Globalization;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Devices.Printing;

/// <summary>A PDF's pages, rendered as the printer asks for them</summary>
internal sealed class PdfPageSource(
    PdfSource source, PrinterSetup setup, WindowsPrinterOptions options,
    CancellationToken token, Action<string> log) : IPageSource
{
    public int PageCount => source.Pages.Count;

    /// <summary>
    /// An orientation set in the setup applies to every page; otherwise each page's own shape
    /// decides.
    /// </summary>
    public bool IsLandscape(int index)
        => setup.Orientation is { } orientation
           ? orientation == PrintOrientation.Landscape
           : source.Pages[index].IsLandscape;

    public PageImage GetImage(int index, SheetGeometry sheet)
    {
        var page = source.Pages[index];
        var placement = PageLayout.Fit(page.WidthDip, page.HeightDip, sheet);
        var size = PageLayout.RenderSize(placement, sheet, options.MaxRenderDpi, options.MaxBitmapBytes);

        // Page sizes convert at 96 DIPs and 25.4 mm per inch, so 793.7 DIPs logs as 210 mm. The
        // sheet converts from device units through its DPI, and invariant culture keeps the log
        // the same in every locale.
        log($"page {index + 1} of {PageCount}: " +
            $"{(page.WidthDip / 96 * 25.4).ToString("0", CultureInfo.InvariantCulture)} x {(page.HeightDip / 96 * 25.4).ToString("0", CultureInfo.InvariantCulture)} mm " +
            $"on a sheet of {(sheet.SheetWidth / sheet.DpiX * 25.4).ToString("0", CultureInfo.InvariantCulture)} x {(sheet.SheetHeight / sheet.DpiY * 25.4).ToString("0", CultureInfo.InvariantCulture)} mm " +
            $"at {sheet.DpiX.ToString("0", CultureInfo.InvariantCulture)} x {sheet.DpiY.ToString("0", CultureInfo.InvariantCulture)} dpi; " +
            $"{(placement.Rotated ? "turned, " : string.Empty)}{(placement.Scale * 100).ToString("0", CultureInfo.InvariantCulture)}% of its size, drawn {size.Width} x {size.Height} pixels");

        // This blocks the printing thread until the render finishes or the token cancels it.
        var rendered = source.RenderAsync(index, size, token).GetAwaiter().GetResult();
        try
        {
            if(setup.Grayscale)
                rendered.MakeGrayscale();
            if(placement.Rotated)
                rendered.TurnQuarter();
            return new PageImage(rendered, placement.Destination);
        }
        catch
        {
            // If greying or turning throws, the rendering is freed here because no PageImage took
            // ownership of it.
            rendered.Dispose();
            throw;
        }
    }
}

/// <summary>The size of one page a PDF is waiting to print</summary>
/// <param name="WidthDip">The page's width, in DIPs</param>
/// <param name="HeightDip">The page's height, in DIPs</param>
internal readonly record struct PdfPageInfo(double WidthDip, double HeightDip)
{
    /// <summary>Whether the page is wider than tall</summary>
    public bool IsLandscape => WidthDip > HeightDip;
}
