using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Clipboard;

/// <summary>
/// The link end's reading and writing of its own system clipboard.
/// </summary>
public interface ISystemClipboard : IDisposable
{
    /// <summary>
    /// A clip made on this end's system clipboard.
    /// </summary>
    event Action<ClipboardContent>? Changed;

    /// <summary>
    /// Writes a clip to the system clipboard.
    /// </summary>
    void Put(ClipboardContent content);

    /// <summary>
    /// Checks the system clipboard now, for a clip made when no change notification arrived.
    /// </summary>
    void Refresh();
}
