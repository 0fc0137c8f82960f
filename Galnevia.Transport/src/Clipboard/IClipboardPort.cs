namespace Galnevia.Transport.Clipboard;

/// <summary>
/// The one way a clipboard exchange reaches the link: a message to the peer's clipboard channel, taken or
/// not, acknowledged or not.
/// </summary>
public interface IClipboardPort
{
    /// <summary>
    /// Asks for a message to the peer's clipboard channel, returning at once.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> if the link took the message, <see langword="false"/> if it did not.
    /// </returns>
    /// <param name="message">The whole message: a header and what it carries.</param>
    /// <param name="tag">Said back to <see cref="ClipboardSync.OnDelivered"/> when the message is delivered or thrown away.</param>
    bool SendData(ReadOnlySpan<byte> message, object? tag);
}
