using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Clipboard;

/// <summary>
/// What the clipboard part of a client's Session connection delivers back, which the message loop
/// couples in like the other handlers and which implementations take without holding the loop up.
/// </summary>
public interface IClipboardHandler
{
    /// <summary>One clipboard offer or clipboard data message arrived on this session's connection.</summary>
    void OnClipboardData(SessionId sessionId, in ClipboardDataHeader header, ReadOnlySpan<byte> payload);

    /// <summary>A bulk delivery was reported where its stream stands with the client.</summary>
    void OnDelivered(SessionId sessionId, object tag);

    /// <summary>The connection is gone; what it was working with is forgotten.</summary>
    void OnConnectionClosed(SessionId sessionId);
}
