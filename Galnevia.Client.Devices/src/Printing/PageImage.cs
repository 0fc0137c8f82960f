/*
 * Pairs a rendered page with the rectangle it is printed into; the bitmap is the page's own, and
 * disposing this disposes the page.
 */
using System.Drawing;

namespace Galnevia.Client.Devices.Printing;

/// <summary>A rendered page and where on the printed page it goes.</summary>
internal sealed class PageImage : IDisposable
{
    private readonly RenderedPage _page;

    public PageImage(RenderedPage page, Rectangle destination)
    {
        _page = page;
        Destination = destination;
    }

    /// <summary>The page, as a bitmap.</summary>
    public Bitmap Bitmap => _page.Bitmap;

    /// <summary>Where the bitmap is printed.</summary>
    public Rectangle Destination { get; }

    public void Dispose() => _page.Dispose();
}
