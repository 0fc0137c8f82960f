/*
 * Defines the exception for failed requests to the coordination service, which carries an optional
 * HTTP status and an optional refusal detail next to the message and inner exception.
 */
using System.Net;

namespace Galnevia.Client.Core;

// A failure while requesting attachment material from the coordination service.
//
// The optional status is what the server answered with; it is absent when the
// failure was local or a transport problem before a response was received.
public sealed class GalneviaApiException : Exception
{
    /// <summary>
    /// Every argument after the message is optional and is stored as null when left out.
    /// </summary>
    public GalneviaApiException(string message, HttpStatusCode? statusCode = null,
        Exception? innerException = null, string? detail = null) : base(message, innerException)
    {
        StatusCode = statusCode;
        Detail = detail;
    }

    public HttpStatusCode? StatusCode { get; }

    // A specific reason for a refusal the client can act on, which may be more
    // useful than the generic status-code message.
    public string? Detail { get; }
}
