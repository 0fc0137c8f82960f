/*
 * Defines how a session reports an end or a failure to get tokens. A notice record and an
 * exception each carry a SignedOutReason with a message for the user. A token failure exception
 * keeps the OAuth error and Retry-After apart from its message and classifies itself as transient
 * or not. Transience is decided only from the inner exception chain, by reading the identity
 * service's failure kind and HTTP status.
 */
using System.Net;

namespace Galnevia.Client.Core;

/// <summary>The session may not continue. <see cref="Reason"/> says which, and <see cref="Message"/> is what the user should see.</summary>
public sealed record SignedOutNotice(SignedOutReason Reason, string Message);

/// <summary>
/// The session may not continue. The immediate caller has already been answered with this,
/// so nobody's <see cref="Task"/> is ever left unfinished.
/// </summary>
public sealed class SignedOutException : Exception
{
    public SignedOutException(SignedOutReason reason, string message) : base(message) => Reason = reason;

    public SignedOutReason Reason { get; }
}

/// <summary>
/// A failure to obtain tokens. <see cref="IsTransient"/> is whether trying again later can
/// succeed — which is what decides whether the session waits for the next caller or signs out.
/// </summary>
public sealed class TokenRefreshException : Exception
{
    /// <summary>
    /// Error and RetryAfter are stored for callers but play no part in IsTransient, which reads
    /// only innerException.
    /// </summary>
    public TokenRefreshException(string message, string? error = null, TimeSpan? retryAfter = null, Exception? innerException = null) : base(message, innerException)
    {
        Error = error;
        RetryAfter = retryAfter;
    }

    /// <summary>The OAuth error code when the authority answered one (e.g. <c>invalid_grant</c>).</summary>
    public string? Error { get; }

    /// <summary>The authority's <c>Retry-After</c>, when it sent one.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// Walks the cause chain. No cause counts as transient, and a nested TokenRefreshException
    /// defers to its own cause. A network failure (unreachable, or no answer in time) is transient. An HTTP failure is transient only
    /// for 429 or any status of 500 or above, so 503 is transient and 401 is not. An HTTP failure with no
    /// status, and every other exception, is not transient.
    /// </summary>
    public bool IsTransient => InnerException switch
    {
        null => true,
        TokenRefreshException inner => inner.IsTransient,
        IdentityServiceException { Kind: IdentityFailure.Network } => true,
        IdentityServiceException { Kind: IdentityFailure.Http, Status: { } status } =>
            status == HttpStatusCode.TooManyRequests || (int)status >= 500,
        _ => false,
    };
}
