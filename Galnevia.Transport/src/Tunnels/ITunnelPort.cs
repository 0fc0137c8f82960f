using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Tunnels;

/// <summary>
/// The one way tunnels reach the link: the session's control messages and its bulk data.
/// </summary>
public interface ITunnelPort
{
    /// <summary>
    /// Sends a control message. A refusal means it was not taken, and nothing was sent.
    /// </summary>
    bool SendControl(SessionMessage message);

    /// <summary>
    /// Sends a bulk message on a tunnel channel, returning at once.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> if the link took the message, <see langword="false"/> if it did not.
    /// </returns>
    /// <param name="message">A tunnel message: its header and its bytes.</param>
    /// <param name="tag">Said back to the tunnel endpoint when the message is delivered or thrown away.</param>
    bool SendData(ReadOnlySpan<byte> message, object? tag);
}
