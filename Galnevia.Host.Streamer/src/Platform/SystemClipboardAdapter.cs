/*
 * The runtime's ISystemClipboard over the platform's WindowsClipboard: a local clip goes on as a
 * ClipboardContent, and a clip from the client is written as text and bitmap. A local clip that is
 * too large for a session, or whose bitmap is not one the wire carries, is only logged.
 */
using Galnevia.Host.Platform.Clipboard;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Clipboard;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>The clipboard of this Windows session, for the clipboard of the remote session.</summary>
internal sealed class SystemClipboardAdapter : ISystemClipboard
{
    private readonly WindowsClipboard _clipboard;
    private readonly ILogger _logger;

    public SystemClipboardAdapter(WindowsClipboard clipboard, ILogger logger)
    {
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _clipboard.Changed += OnChanged;
    }

    public event Action<ClipboardContent>? Changed;

    public void Put(ClipboardContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        _clipboard.Put(new ClipboardItems(content.Text, content.Image.IsEmpty ? null : content.Image.ToArray()));
    }

    public void Refresh() => _clipboard.Refresh();

    public void Dispose()
    {
        _clipboard.Changed -= OnChanged;
        _clipboard.Dispose();
    }

    private void OnChanged(ClipboardItems items)
    {
        if (items.TooLarge)
        {
            _logger.LogInformation("Clipboard: a clip larger than a session carries stays on this PC");
            return;
        }

        // A bitmap the wire does not carry is left out; the text still goes.
        var image = items.Image is { } bitmap && ClipboardContent.IsWellFormedImage(bitmap) ? bitmap : null;
        if (items.Image is not null && image is null)
        {
            _logger.LogInformation("Clipboard: the picture of a clip is not an uncompressed bitmap and stays on this PC");
        }

        var content = ClipboardContent.From(items.Text, image);
        if (!content.IsEmpty)
        {
            Changed?.Invoke(content);
        }
    }
}
