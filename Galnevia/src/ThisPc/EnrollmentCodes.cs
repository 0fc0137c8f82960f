/*
 * Asks the server for the one-time code a setup links this PC with, on the signed-in account's
 * token. Every way the request can go wrong is turned into an EnrollmentCodeAnswer with its
 * failure instead of an exception: a server without the route is too old, a refused token is a
 * sign-out, too many requests is its own answer, a server that cannot be reached or does not
 * answer in time is unreachable, and anything else the server says is a refusal. A cancellation
 * the caller asked for still propagates.
 */
using System.Net;
using Galnevia.Client.Core;

namespace Galnevia.Client.ThisPc;

/// <summary>The enrollment codes of the signed-in account, as the setup of this PC needs them.</summary>
internal sealed class EnrollmentCodes
{
    private readonly HttpMessageHandler? _handler;

    /// <summary>
    /// A null handler leaves the choice to <see cref="GalneviaApi"/>; a given one is not disposed here.
    /// </summary>
    public EnrollmentCodes(HttpMessageHandler? handler = null) => _handler = handler;

    /// <summary>Requests one code for a new device of the account the token belongs to.</summary>
    public async Task<EnrollmentCodeAnswer> RequestAsync(Uri server, string token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentException.ThrowIfNullOrEmpty(token);

        using var api = new GalneviaApi(server, _handler);
        try
        {
            var issued = await api.CreateEnrollmentCodeAsync(token, cancellationToken).ConfigureAwait(false);
            // An answer without a code is not one the setup can type in.
            return string.IsNullOrWhiteSpace(issued?.Code)
                ? new EnrollmentCodeAnswer(null, null, EnrollmentCodeFailure.Refused, "The server answered without a code.")
                : new EnrollmentCodeAnswer(issued.Code, issued.ExpiresAt, EnrollmentCodeFailure.None, null);
        }
        catch (GalneviaApiException failure)
        {
            return new EnrollmentCodeAnswer(null, null, FailureOf(failure.StatusCode), failure.Detail ?? failure.Message);
        }
        catch (System.Text.Json.JsonException failure)
        {
            return new EnrollmentCodeAnswer(null, null, EnrollmentCodeFailure.Refused, failure.Message);
        }
    }

    /// <summary>What a status says about the request; no status means no answer came.</summary>
    private static EnrollmentCodeFailure FailureOf(HttpStatusCode? status) => status switch
    {
        null => EnrollmentCodeFailure.Unreachable,
        // A server that does not know the route, or the method on it, predates enrollment codes.
        HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed => EnrollmentCodeFailure.ServerTooOld,
        HttpStatusCode.Unauthorized => EnrollmentCodeFailure.SignedOut,
        HttpStatusCode.TooManyRequests => EnrollmentCodeFailure.TooManyRequests,
        HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
            => EnrollmentCodeFailure.Unreachable,
        _ => EnrollmentCodeFailure.Refused,
    };
}
