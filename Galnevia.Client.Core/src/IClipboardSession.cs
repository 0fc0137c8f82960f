/*
 * Session view used for clipboard sharing: the session state and its changes, incoming content,
 * and SendClipboard, which returns a bool.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

public interface IClipboardSession
{
    RemoteSessionState State { get; }
    bool ClipboardInStep { get; }
    event Action<RemoteSessionStateChange>? StateChanged;
    event Action<ClipboardContent>? ClipboardReceived;
    bool SendClipboard(ClipboardContent content);
}
