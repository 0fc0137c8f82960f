/*
 * This PC's clipboard for the sessions, over the platform's WindowsClipboard (the one the host's
 * streamer shares too): a local clip goes on as a ClipboardContent, and a clip the remote PC made
 * is written as text and bitmap. WindowsClipboard watches on a thread of its own and does not tell
 * a clip it wrote back as a change. A local clip too large for a session, or whose bitmap is not
 * one the wire carries, stays on this PC and is only logged.
 */
using Galnevia.Host.Platform.Clipboard;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Clipboard;
using Microsoft.Extensions.Logging;

namespace Galnevia.Client;

/// <summary>The system clipboard of this PC.</summary>
internal sealed class SystemClipboard : ISystemClipboard
{
    private readonly WindowsClipboard _clipboard;
    private readonly ILogger _log;

    private SystemClipboard(WindowsClipboard clipboard, ILogger log)
    {
        _clipboard = clipboard;
        _log = log;
        _clipboard.Changed += OnChanged;
    }

    /// <inheritdoc />
    public event Action<ClipboardContent>? Changed;

    /// <summary>
    /// Starts watching the clipboard; null when it cannot be watched, which costs the sessions the clipboard and
    /// nothing else.
    /// </summary>
    public static SystemClipboard? TryStart(ILogger log)
    {
        ArgumentNullException.ThrowIfNull(log);
        try
        {
            return new SystemClipboard(new WindowsClipboard(ClipboardContent.MaxPackedBytes), log);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            log.LogWarning("The clipboard is not shared: {Reason}", ex.Message);
            return null;
        }
    }

    /// <inheritdoc />
    public void Put(ClipboardContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        _clipboard.Put(new ClipboardItems(content.Text, content.Image.IsEmpty ? null : content.Image.ToArray()));
    }

    /// <inheritdoc />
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
            _log.LogInformation("The clipboard: a clip larger than a session carries stays on this PC");
            return;
        }

        // A bitmap the wire does not carry is left out; the text still goes.
        var image = items.Image is { } bitmap && ClipboardContent.IsWellFormedImage(bitmap) ? bitmap : null;
        var clip = ClipboardContent.From(items.Text, image);
        if (!clip.IsEmpty)
        {
            Changed?.Invoke(clip);
        }
    }
}
