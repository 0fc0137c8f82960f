using Galnevia.Protocol;

namespace Galnevia.Host.Runtime.Clipboard;

/// <summary>
/// Where the clipboard part of a client's Session connection says things, provided by whatever holds the
/// connections.
/// </summary>
public interface IClipboardLink
{
    /// <summary>Send one already-written clipboard message, reporting the delivery back under the tag given.</summary>
    bool SendClipboardData(SessionId sessionId, ReadOnlySpan<byte> message, object deliveryTag);

    /// <summary>Whether the client of this session wants what is in this PC's clipboard.</summary>
    bool ClientKeepsClipboard(SessionId sessionId);
}
