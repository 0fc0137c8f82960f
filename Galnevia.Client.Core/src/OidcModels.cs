/*
 * Holds what the client exchanges with an OpenID Connect authority: its endpoints, the tokens a
 * grant returned, and an exception for one failed call. The exception keeps its failure kind, HTTP
 * status, OAuth error fields and Retry-After apart from the message shown to users. The text form
 * of TokenGrant shows only the lifetime, so grants can be logged without their tokens.
 */
using System.Net;

namespace Galnevia.Client.Core;

/// <summary>Where the authority authorizes, issues tokens and, when it can, revokes them.</summary>
internal sealed record OidcEndpoints(Uri AuthorizationEndpoint, Uri TokenEndpoint, Uri? RevocationEndpoint);

/// <summary>
/// What the authority answered a grant with. A refresh grant may answer with no refresh token of its own.
/// </summary>
internal sealed record TokenGrant(string AccessToken, TimeSpan? ExpiresIn, string? RefreshToken, string? IdToken, string? Scope)
{
    /// <summary>Names no token, so it is safe to log.</summary>
    public override string ToString() => $"{nameof(TokenGrant)} {{ ExpiresIn = {ExpiresIn} }}";
}

/// <summary>
/// One failure of the authority's, whatever layer of the client it surfaced to. Its
/// <see cref="Exception.Message"/> is fit to be shown; the status and error details are kept
/// apart from it.
/// </summary>
internal sealed class IdentityServiceException(IdentityFailure kind, string message, HttpStatusCode? status = null, string? error = null, string? errorDescription = null, TimeSpan? retryAfter = null, Exception? innerException = null) : Exception(message, innerException)
{
    /// <summary>
    /// TokenRefreshException.IsTransient reads Kind and Status: a Network failure is transient, and an Http
    /// failure is transient only with a 429 or 5xx status.
    /// </summary>
    public IdentityFailure Kind { get; } = kind;

    /// <summary>
    /// Null when no HTTP status came with the failure, in which case an Http failure is treated as
    /// not transient.
    /// </summary>
    public HttpStatusCode? Status { get; } = status;

    /// <summary>The OAuth error code the authority returned, when it returned one.</summary>
    public string? Error { get; } = error;

    /// <summary>The OAuth error description the authority returned, when it returned one.</summary>
    public string? ErrorDescription { get; } = errorDescription;

    /// <summary>What the authority said on <c>Retry-After</c>, when it said anything.</summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;

    /// <summary>A grant the authority no longer honours.</summary>
    public bool IsInvalidGrant => Error == "invalid_grant";
}
