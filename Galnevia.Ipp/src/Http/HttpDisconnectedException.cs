namespace Galnevia.Ipp.Http;

/// <summary>
/// The client's connection ended, or failed, in the middle of a request: nothing can be answered.
/// </summary>
internal sealed class HttpDisconnectedException : Exception
{
    public HttpDisconnectedException(string message)
        : base(message)
    {
    }

    public HttpDisconnectedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
