/*
 * Reports malformed signaling data, optionally wrapping the exception that exposed the problem.
 */
namespace Galnevia.Protocol.Signaling;

/// <summary>
/// Signals malformed peer-to-service control-channel data.
/// </summary>
public sealed class SignalingFormatException : Exception
{
    public SignalingFormatException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
