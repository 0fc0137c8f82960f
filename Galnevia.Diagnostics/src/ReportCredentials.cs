/*
 * Puts credentials onto an outgoing report request in one of two forms, picked through the two
 * factory methods: a device id and secret as custom headers, or a user's session token as a Bearer
 * Authorization header. Neither form throws when nothing usable is there. Each returns false
 * instead, and the transport then answers Unauthorized without sending the request.
 */
using System.Net.Http.Headers;

namespace Galnevia.Diagnostics;

/// The credentials a report is sent with; it adds them to the request it is given.
public abstract class ReportCredentials
{
    /// Adds the credentials to the request. False when it could not (not signed in) - the request is then not sent at all.
    public abstract ValueTask<bool> ApplyAsync(HttpRequestMessage request, CancellationToken cancellationToken);

    /// The credentials of the device a report is sent from, read anew for each request.
    public static ReportCredentials Device(Func<(string Id, string Secret)?> read) => new DeviceCredentials(read);

    /// A user's session token on the server.
    public static ReportCredentials Bearer(Func<CancellationToken, ValueTask<string?>> token) => new BearerCredentials(token);

    private sealed class DeviceCredentials(Func<(string Id, string Secret)?> read) : ReportCredentials
    {
        public override ValueTask<bool> ApplyAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            (string Id, string Secret)? credentials = read();
            // The pattern rejects a null result and also a pair where either part is empty, so no
            // header is added and a half-filled request never goes out.
            if (credentials is not { Id.Length: > 0, Secret.Length: > 0 })
                return ValueTask.FromResult(false);
            request.Headers.TryAddWithoutValidation("X-Device-Id", credentials.Value.Id);
            request.Headers.TryAddWithoutValidation("X-Device-Secret", credentials.Value.Secret);
            return ValueTask.FromResult(true);
        }
    }

    private sealed class BearerCredentials(Func<CancellationToken, ValueTask<string?>> token) : ReportCredentials
    {
        public override async ValueTask<bool> ApplyAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string? sessionToken;
            // A failing token source counts as not signed in, the same as an empty token.
            // Cancellation and out-of-memory are not caught and still reach the caller.
            try { sessionToken = await token(cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
            {
                return false;
            }
            if (string.IsNullOrEmpty(sessionToken))
                return false;
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
            return true;
        }
    }
}
