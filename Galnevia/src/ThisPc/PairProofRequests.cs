/*
 * Asks the server for a pair's proof over HTTPS. It posts the nonce and the SID hash, each
 * Base64-encoded, to the device's Windows-pairs route, with the access token as a bearer. Each
 * outcome is turned into a PairProofAnswer instead of an exception: an HTTP status, a malformed
 * body, a signed-out token, an unreachable server and a timeout each map to one PairProofFailure.
 * The caller can therefore decide what to do next from the failure alone. A cancellation the
 * caller asked for still propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Galnevia.Client.Core;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.ThisPc;

/// <summary>The answer to a request for a pair's proof.</summary>
internal sealed record PairProofAnswer(string? Proof, PairProofFailure Failure, int? Status = null)
{
    /// <summary>
    /// Shows only whether a proof was given, never the proof itself.
    /// </summary>
    public override string ToString() =>
        $"{nameof(PairProofAnswer)} {{ Given = {Proof is not null}, Failure = {Failure}, Status = {Status} }}";
}

/// <summary>Why no proof was given.</summary>
internal enum PairProofFailure
{
    None,

    /// <summary>The server answers, but not a body that is built at all, or not one that can be told apart.</summary>
    Refused,

    /// <summary>No connection to the server answered.</summary>
    Unreachable,

    /// <summary>No token the server accepted.</summary>
    SignedOut,

    /// <summary>The server does not give proofs: nothing there to ask.</summary>
    NotGiven,
}

/// <summary>
/// The HTTPS exchange behind a pair this PC chooses: its own device, its own nonce, its own
/// SID-keyed credential, a proof in return for the nonce.
/// </summary>
internal sealed class PairProofRequests(HttpMessageHandler? handler)
{
    // A server that has hung is not one the pair should wait for.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Asks for the proof on a bearer token put on the wire as-is: this PC is asking for its OWN
    /// pair, and a delegated renewal is not what has to be proven to be allowed that.
    /// </summary>
    public async Task<PairProofAnswer> AskAsync(
        Uri serverUrl,
        IAccessTokenProvider tokens,
        string deviceId,
        ReadOnlyMemory<byte> nonce,
        ReadOnlyMemory<byte> sidHash,
        CancellationToken cancellationToken)
    {
        var root = new Uri(serverUrl.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
        var address = new Uri(root, RestRoutes.WindowsPairs(deviceId).TrimStart('/'));

        // disposeHandler: false leaves a supplied handler usable after this per-call client is
        // disposed.
        using var http = handler is not null ? new HttpClient(handler, disposeHandler: false) : new HttpClient();
        // When this expires, the send throws TaskCanceledException, which is caught below and told
        // apart from a real cancellation.
        http.Timeout = RequestTimeout;

        try
        {
            // Inside the try, so a token that cannot be got or refreshed ends as SignedOut rather
            // than an exception.
            var token = await tokens.GetAccessTokenAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

            using var request = new HttpRequestMessage(HttpMethod.Post, address)
            {
                Content = JsonContent.Create(
                    new WindowsPairRequest(
                        Convert.ToBase64String(nonce.Span),
                        Convert.ToBase64String(sidHash.Span)),
                    options: RestJson.Options),
            };
            request.Headers.Authorization = new("Bearer", token);

            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Status mapping: 401 gives SignedOut, 404 and 405 give NotGiven, and anything else,
            // such as 500, gives Refused. The status code is kept in every case.
            if (!response.IsSuccessStatusCode)
            {
                // A server without the route, or without the method on it, gives no proofs: that
                // is "not given", not a refusal.
                var failure = response.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized => PairProofFailure.SignedOut,
                    System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.MethodNotAllowed
                        => PairProofFailure.NotGiven,
                    _ => PairProofFailure.Refused,
                };

                return new(Proof: null, failure, (int)response.StatusCode);
            }

            var interpreted = await response.Content
                .ReadFromJsonAsync<WindowsPairResponse>(RestJson.Options, cancellationToken)
                .ConfigureAwait(false);
            // A proof is accepted only if it is 1 to 2048 characters of canonical Base64. A null
            // body, an empty proof or one of 3000 characters each give Refused, along with the
            // success status.
            return interpreted is { Proof: { Length: > 0 and <= 2048 } } body && IsBase64(body.Proof)
                ? new PairProofAnswer(body.Proof, PairProofFailure.None, (int)response.StatusCode)
                // A non-empty proof that is not one a signature could be decoded from cannot cover
                // the nonce.
                : new PairProofAnswer(Proof: null, PairProofFailure.Refused, (int)response.StatusCode);
        }
        catch (Exception failure) when (failure is SignedOutException or TokenRefreshException)
        {
            // No Status, because no response came back.
            return new(Proof: null, PairProofFailure.SignedOut);
        }
        catch (HttpRequestException)
        {
            return new(Proof: null, PairProofFailure.Unreachable);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The timeout, not a cancellation this PC asked for: the same answer as a refused
            // connection, so the same pair is asked about next time.
            return new(Proof: null, PairProofFailure.Unreachable);
        }
        catch (Exception failure) when (failure is JsonException or NotSupportedException)
        {
            // A body that is not valid JSON, or a content type the reader does not support, counts
            // as a refusal.
            return new(Proof: null, PairProofFailure.Refused);
        }
    }

    private static bool IsBase64(string text)
    {
        // n Base64 characters decode to at most 3n/4 bytes, and two spare bytes are added: "QUJD"
        // (4 characters) gets 5 bytes and decodes to 3.
        Span<byte> scratch = new byte[(text.Length * 3) / 4 + 2];
        // The round trip rejects any text that does not re-encode to itself. For example, "QUJ D"
        // decodes, since whitespace is skipped, but re-encodes as "QUJD".
        return Convert.TryFromBase64String(text, scratch, out var written)
               && Convert.ToBase64String(scratch[..written]) == text;
    }
}
