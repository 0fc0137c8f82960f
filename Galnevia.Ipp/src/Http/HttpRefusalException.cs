namespace Galnevia.Ipp.Http;

/// <summary>
/// A request the receiver answers with an HTTP error status instead of an IPP response.
/// </summary>
/// <remarks>
/// With <see cref="CloseConnection"/> false the connection may serve another request, if what is
/// left of this request's body can be read past.
/// </remarks>
internal sealed class HttpRefusalException : Exception
{
    public HttpRefusalException(int statusCode, string message, bool closeConnection)
        : base(message)
    {
        StatusCode = statusCode;
        CloseConnection = closeConnection;
    }

    /// <summary>The HTTP status the client is answered with.</summary>
    public int StatusCode { get; }

    /// <summary>Whether the connection ends after the answer.</summary>
    public bool CloseConnection { get; }
}
