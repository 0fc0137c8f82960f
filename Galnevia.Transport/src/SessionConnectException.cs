namespace Galnevia.Transport;

/// <summary>Thrown by a session connect attempt. Carries a machine-readable
/// error code alongside the exception's message.</summary>
public sealed class SessionConnectException(SessionConnectError error, string message)
    : Exception(message)
{
    /// <summary>The machine-readable reason the connect failed.</summary>
    public SessionConnectError Error { get; } = error;
}
