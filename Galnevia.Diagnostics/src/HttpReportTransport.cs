/*
 * Posts a report envelope, and then files for a report, to the installation's server. Every HTTP
 * result is folded into a ReportSendResult that tells the caller whether to keep trying or to drop
 * the report. SendAsync and SendFileAsync each build a request, let the credentials stamp it, and
 * hand it to ExchangeAsync. ExchangeAsync maps network failures, client timeouts and status codes
 * to outcomes, with ReadErrorAsync supplying the text. SendFileAsync takes a report id, such as
 * the one in the accepted answer of SendAsync. A cancellation by the caller is not turned into a
 * result and reaches the caller as an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Galnevia.Protocol;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Rest;

namespace Galnevia.Diagnostics;

/// Sends reports to the server of the installation they are sent from - the URL and the credentials come from the caller; this class does not look them up.
public sealed class HttpReportTransport : IReportTransport, IDisposable
{
    private readonly HttpClient _http;
    private readonly ReportCredentials _credentials;

    public HttpReportTransport(Uri serverUrl, ReportCredentials credentials, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(serverUrl);
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        // With a supplied handler the client leaves it undisposed, so its owner can share it.
        // Without one, the client owns its default handler.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = new Uri(serverUrl.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
        _http.Timeout = timeout ?? DefaultTimeout;
    }

    /// How long a request may take when no timeout is given.
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    public async Task<ReportSendResult> SendAsync(ReportEnvelope envelope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // The leading slash is trimmed because a path starting with "/" would resolve against the
        // host root and lose the base address's own path.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/reports".TrimStart('/'));
        // Credentials are applied first, so a device that is not signed in does no serializing or
        // compressing at all.
        if (!await _credentials.ApplyAsync(request, cancellationToken).ConfigureAwait(false))
            return ReportSendResult.Unauthorized;

        // The envelope goes out packed - a report grows with every file that comes along, and the line often goes over
        // the internet.
        var body = new MemoryStream();
        // leaveOpen keeps body usable after the gzip stream ends. Disposing the gzip stream writes
        // its last block, which is why Position is reset only afterwards. Body then belongs to the
        // StreamContent and goes away with the request.
        using (var packed = new System.IO.Compression.GZipStream(body, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            JsonSerializer.Serialize(packed, envelope, ReportJson.Options);
        body.Position = 0;
        var content = new StreamContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        // Content-Encoding tells the server to inflate the body before it reads the JSON.
        content.Headers.ContentEncoding.Add("gzip");
        request.Content = content;
        return await ExchangeAsync(request, readAccepted: true, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ReportSendResult> SendFileAsync(string reportId, Stream file, string fileName, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(reportId);
        ArgumentNullException.ThrowIfNull(file);
        using var request = new HttpRequestMessage(HttpMethod.Post, RestRoutes.ReportFile(reportId).TrimStart('/'));
        if (!await _credentials.ApplyAsync(request, cancellationToken).ConfigureAwait(false))
            return ReportSendResult.Unauthorized;

        // The caller's stream is read while the request is sent. Disposing the request disposes
        // this content and the stream with it.
        var content = new StreamContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = fileName };
        request.Content = content;
        return await ExchangeAsync(request, readAccepted: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// readAccepted is true only for the envelope, whose answer must carry an id. A file upload's
    /// answer body is ignored.
    /// </summary>
    private async Task<ReportSendResult> ExchangeAsync(HttpRequestMessage request, bool readAccepted, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try { response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false); }
        catch (HttpRequestException exception) { return new ReportSendResult(ReportSendOutcome.RetryLater, null, exception.Message); }
        // The client's own clock ran out, not the caller's.
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return new ReportSendResult(ReportSendOutcome.RetryLater, null, "the server did not answer in time"); }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                if (!readAccepted)
                    return new ReportSendResult(ReportSendOutcome.Sent, null, null);
                try
                {
                    ReportAccepted? accepted = await response.Content.ReadFromJsonAsync<ReportAccepted>(ReportJson.Options, cancellationToken).ConfigureAwait(false);
                    // A success without a usable id counts as Rejected, so an envelope the server
                    // took in is never sent a second time.
                    return accepted is null || string.IsNullOrEmpty(accepted.Id)
                        ? new ReportSendResult(ReportSendOutcome.Rejected, null, "the server sent no id")
                        : new ReportSendResult(ReportSendOutcome.Sent, accepted, null);
                }
                catch (Exception exception) when (exception is JsonException or NotSupportedException)
                {
                    // The report arrived; only the answer of it could not be read - it is not sent a second time.
                    return new ReportSendResult(ReportSendOutcome.Rejected, null, "the answer of the server could not be read");
                }
            }

            string description = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            // The arms are tried in order, so 503 reaches its own arm with Retry-After before the
            // general 5xx arm; 500, 502 and 504 land in the latter. Only the delta form of
            // Retry-After is used, so a header giving a date leaves RetryAfter null.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new ReportSendResult(ReportSendOutcome.NotAuthorized, null, description),
                // The server asks to be tried again later, and may say when.
                HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable
                    => new ReportSendResult(ReportSendOutcome.RetryLater, null, description, RetryAfter: response.Headers.RetryAfter?.Delta),
                // A fault on the server's side passes; the report is tried again.
                >= HttpStatusCode.InternalServerError
                    => new ReportSendResult(ReportSendOutcome.RetryLater, null, description),
                // RetryLater, not Rejected - a proxy in front of the installation may have pointed the path somewhere else,
                // and rejecting would drop the report for good.
                HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
                    => new ReportSendResult(ReportSendOutcome.RetryLater, null, description, RetryAfter: TimeSpan.FromHours(6)),
                // Anything else, 402 among them, is an answer for good.
                _ => new ReportSendResult(ReportSendOutcome.Rejected, null, description),
            };
        }
    }

    /// <summary>
    /// Prefers the error field of a JSON error body, giving the code and that text. When the body
    /// is missing, is not that JSON, or cannot be read, it falls back to the code and reason
    /// phrase, for example "503 Service Unavailable".
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            ErrorResponse? error = await response.Content.ReadFromJsonAsync<ErrorResponse>(RestJson.Options, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(error?.Error))
                return $"{(int)response.StatusCode} {error.Error}";
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or HttpRequestException) { }
        return $"{(int)response.StatusCode} {response.ReasonPhrase}";
    }

    /// <summary>
    /// Disposes the client only; a handler passed in stays with its owner.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
