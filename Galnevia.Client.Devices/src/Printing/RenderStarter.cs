using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// Starts rendering one page into a stream, passed as a delegate so the call can be substituted.
/// </summary>
internal delegate RenderOperation RenderStarter(PdfPage page, IRandomAccessStream stream, PdfPageRenderOptions options);
