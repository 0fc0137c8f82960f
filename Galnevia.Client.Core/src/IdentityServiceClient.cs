/*
 * Resolves the identity service's endpoints from its discovery document, then uses them to post
 * code-exchange, refresh and revocation requests. Every public call first goes through
 * GetEndpointsAsync, which serves a cached copy for an hour and lets only one caller at a time
 * refetch. Requests flow through SendAsync, which turns transport failures, timeouts and
 * non-success statuses into IdentityServiceException. Success bodies are parsed by ReadJsonAsync
 * and read with the lenient ReadString, ReadSeconds and ReadAddress helpers. Server text placed in
 * messages always passes through Clean first.
 */
using System.Net.Http.Headers;
using Galnevia.Protocol;

namespace Galnevia.Client.Core;

// Talks to the identity service (RFC 8414 metadata, RFC 7009 revocation). One instance per
// session: it fetches the discovery document once an hour, renews access tokens, and revokes refresh tokens
// at logout. The handler is injectable so tests substitute a deterministic identity service.
internal sealed class IdentityServiceClient : IDisposable
{
    public static readonly TimeSpan EndpointsLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// 256 KiB, i.e. 262,144 bytes, the most the client buffers for one response body.
    /// </summary>
    private const int MaxResponseBytes = 256 * 1024;
    private const int MaxErrorTextLength = 200;

    private readonly OidcSettings _settings;
    private readonly HttpClient _http;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Volatile so the lock-free check in GetEndpointsAsync sees a record published by another
    /// thread; the record is immutable, so endpoints and fetch time always change together.
    /// </summary>
    private volatile CachedEndpoints? _cached;
    /// <summary>
    /// One permit: at most one discovery fetch runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _discoveryGate = new(1, 1);

    public IdentityServiceClient(
        OidcSettings settings,
        HttpMessageHandler? handler,
        TimeProvider clock,
        TimeSpan? requestTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(clock);
        settings.Validate();

        _settings = settings;
        _clock = clock;
        // An injected handler stays owned by the caller and is not disposed with the client; the
        // built-in one is.
        _http = handler is null
            ? new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            }, disposeHandler: true)
            : new HttpClient(handler, disposeHandler: false);
        // A timeout surfaces from SendAsync as a cancellation while the caller's token is still
        // live, which SendAsync reports as "did not answer in time".
        _http.Timeout = requestTimeout ?? TimeSpan.FromSeconds(15);
        _http.MaxResponseContentBufferSize = MaxResponseBytes;
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    // Counted so the caching rule can be asserted: the document is fetched once, not per token.
    public int DiscoveryFetches { get; private set; }

    // RFC 8414 metadata, refreshed once an hour. Falls back to the cached copy when the identity service
    // stops answering, so a blip cannot turn into a refused sign-in.
    public async Task<OidcEndpoints> GetEndpointsAsync(CancellationToken cancellationToken)
    {
        var cached = _cached;
        // Exactly one hour old counts as expired: fetched at 10:00, the copy is served until just
        // before 11:00.
        if (cached is not null && _clock.GetUtcNow() - cached.FetchedAt < EndpointsLifetime)
        {
            return cached.Endpoints;
        }

        await _discoveryGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate so callers that queued behind a fetch take its result
            // instead of fetching again.
            cached = _cached;
            if (cached is not null && _clock.GetUtcNow() - cached.FetchedAt < EndpointsLifetime)
            {
                return cached.Endpoints;
            }

            try
            {
                // Taken before the request, so a slow fetch does not stretch the copy's lifetime.
                var fetchedAt = _clock.GetUtcNow();
                var endpoints = await FetchEndpointsAsync(cancellationToken).ConfigureAwait(false);
                _cached = new CachedEndpoints(endpoints, fetchedAt);
                return endpoints;
            }
            catch (IdentityServiceException) when (_cached is { } stale)
            {
                return stale.Endpoints;
            }
        }
        finally
        {
            _discoveryGate.Release();
        }
    }

    // RFC 6749 §4.1.3 — one-shot exchange of the authorization code the browser returned.
    public async Task<TokenGrant> ExchangeCodeAsync(
        string code,
        string redirectUri,
        string codeVerifier,
        CancellationToken cancellationToken)
    {
        var endpoints = await GetEndpointsAsync(cancellationToken).ConfigureAwait(false);

        // Sends no client secret; the code verifier ties this exchange to the sign-in that started
        // it.
        return await PostTokenRequestAsync(endpoints.TokenEndpoint, new[]
        {
            new KeyValuePair<string, string>("grant_type", "authorization_code"),
            new KeyValuePair<string, string>("code", code),
            new KeyValuePair<string, string>("redirect_uri", redirectUri),
            new KeyValuePair<string, string>("client_id", _settings.ClientId),
            new KeyValuePair<string, string>("code_verifier", codeVerifier),
        }, "Exchanging the sign-in code", cancellationToken).ConfigureAwait(false);
    }

    // RFC 6749 §6 — a fresh access token, and possibly a rotated refresh token.
    public async Task<TokenGrant> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        var endpoints = await GetEndpointsAsync(cancellationToken).ConfigureAwait(false);

        return await PostTokenRequestAsync(endpoints.TokenEndpoint, new[]
        {
            new KeyValuePair<string, string>("grant_type", "refresh_token"),
            new KeyValuePair<string, string>("refresh_token", refreshToken),
            new KeyValuePair<string, string>("client_id", _settings.ClientId),
        }, "Renewing the access token", cancellationToken).ConfigureAwait(false);
    }

    // RFC 7009 §2.1 — retires the refresh token at the authorization server's front door; every access
    // token issued from it stops renewing.
    public async Task RevokeRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken)
    {
        var endpoints = await GetEndpointsAsync(cancellationToken).ConfigureAwait(false);
        // With no revocation endpoint in the discovery document, sign-out ends here without error.
        if (endpoints.RevocationEndpoint is null)
        {
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoints.RevocationEndpoint)
        {
            Content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("token", refreshToken),
                new KeyValuePair<string, string>("token_type_hint", "refresh_token"),
                new KeyValuePair<string, string>("client_id", _settings.ClientId),
            }),
        };

        // Any success status completes the revocation; the body is never read, and a failure
        // status throws from SendAsync.
        using var response = await SendAsync(request, "Signing out at the identity service", cancellationToken)
            .ConfigureAwait(false);
    }

    public void Dispose()
    {
        _http.Dispose();
        _discoveryGate.Dispose();
    }

    // RFC 8414 §3 — one fetch names every endpoint; the issuer is checked against the configured one.
    private async Task<OidcEndpoints> FetchEndpointsAsync(CancellationToken cancellationToken)
    {
        // Counted before the request, so failed fetches count too.
        DiscoveryFetches++;
        // Trimming keeps an issuer with a trailing slash from producing a double slash in the
        // path.
        var uri = new Uri(_settings.Issuer.TrimEnd('/') + "/.well-known/openid-configuration");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await SendAsync(request, "Reading the discovery document", cancellationToken)
            .ConfigureAwait(false);
        using var document = await ReadJsonAsync(response, "Reading the discovery document", cancellationToken)
            .ConfigureAwait(false);
        var root = document.RootElement;

        // Exact ordinal comparison with the configured issuer, untrimmed: a missing issuer, or one
        // differing only by a trailing slash, is refused.
        if (ReadString(root, "issuer") != _settings.Issuer)
        {
            throw new IdentityServiceException(
                IdentityFailure.InvalidResponse,
                "Reading the discovery document failed: it names another issuer than the one this server signs in at.");
        }

        return new OidcEndpoints(
            ReadAddress(root, "authorization_endpoint") ?? throw Missing("authorization_endpoint"),
            ReadAddress(root, "token_endpoint") ?? throw Missing("token_endpoint"),
            ReadAddress(root, "revocation_endpoint"));
    }

    private static IdentityServiceException Missing(string name) => new(
        IdentityFailure.InvalidResponse,
        "Reading the discovery document failed: it has no usable " + name + ".");

    private async Task<TokenGrant> PostTokenRequestAsync(
        Uri endpoint,
        KeyValuePair<string, string>[] form,
        string what,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new FormUrlEncodedContent(form),
        };

        using var response = await SendAsync(request, what, cancellationToken).ConfigureAwait(false);
        using var document = await ReadJsonAsync(response, what, cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;

        var accessToken = ReadString(root, "access_token");
        if (string.IsNullOrEmpty(accessToken))
        {
            throw new IdentityServiceException(
                IdentityFailure.InvalidResponse,
                what + " failed: the answer has no access token.");
        }

        var tokenType = ReadString(root, "token_type");
        // An absent token_type is accepted, and "bearer" matches in any case; any other type is
        // refused.
        if (tokenType is not null && !string.Equals(tokenType, "Bearer", StringComparison.OrdinalIgnoreCase))
        {
            throw new IdentityServiceException(
                IdentityFailure.InvalidResponse,
                what + " failed: the token type '" + Clean(tokenType) + "' is not supported.");
        }

        return new TokenGrant(
            accessToken,
            ReadSeconds(root, "expires_in"),
            ReadString(root, "refresh_token"),
            ReadString(root, "id_token"),
            ReadString(root, "scope"));
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        string what,
        CancellationToken cancellationToken)
    {
        HttpResponseMessage response;

        try
        {
            // On success the caller owns the returned response and must dispose it.
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException alreadyOpenError)
        {
            throw new IdentityServiceException(
                IdentityFailure.Network,
                what + " failed: the identity service could not be reached (" + Clean(alreadyOpenError.Message) + ").",
                innerException: alreadyOpenError);
        }
        catch (OperationCanceledException alreadyOpenError) when (!cancellationToken.IsCancellationRequested)
        {
            throw new IdentityServiceException(
                IdentityFailure.Network,
                what + " failed: the identity service did not answer in time.",
                innerException: alreadyOpenError);
        }

        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        // The body is read into the exception before the response is disposed.
        using (response)
        {
            throw await FailureAsync(response, what, cancellationToken).ConfigureAwait(false);
        }
    }

    // RFC 6749 §5.2 — the error object names the refusal; everything else is the status line.
    private static async Task<IdentityServiceException> FailureAsync(
        HttpResponseMessage response,
        string what,
        CancellationToken cancellationToken)
    {
        string? error = null;
        string? description = null;

        try
        {
            // Any body that is empty, not JSON, or not an object leaves error and description
            // null, so the message carries only the status.
            using var document = System.Text.Json.JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            error = ReadString(document.RootElement, "error");
            description = ReadString(document.RootElement, "error_description");
        }
        catch (Exception unreadableBody)
            when (unreadableBody is System.Text.Json.JsonException or HttpRequestException or InvalidOperationException or ArgumentException)
        {
        }

        var status = response.StatusCode;
        // For example, 400 with error "invalid_grant" and description "expired" gives "Renewing
        // the access token failed: the identity service answered 400 invalid_grant (expired)."
        var message = what + " failed: the identity service answered " + (int)status
            + (error is null ? string.Empty : " " + Clean(error))
            + (description is null ? string.Empty : " (" + Clean(description) + ")") + ".";

        return new IdentityServiceException(
            IdentityFailure.Http,
            message,
            status,
            error is null ? null : Clean(error),
            description is null ? null : Clean(description),
            ReadRetryAfter(response));
    }

    // RFC 7231 §7.1.3 — a delay in seconds, or a point in time.
    private static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        // A negative delta is ignored; since a header holds a delta or a date, not both, the
        // result is then null.
        if (retryAfter?.Delta is { } delta && delta >= TimeSpan.Zero)
        {
            return delta;
        }

        if (retryAfter?.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            // A date 30 seconds ahead gives 30 seconds; a past date gives zero.
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }

        return null;
    }

    // Bounded and drop-in: a transport that hands over an oversize body is refused here.
    private static async Task<System.Text.Json.JsonDocument> ReadJsonAsync(
        HttpResponseMessage response,
        string what,
        CancellationToken cancellationToken)
    {
        try
        {
            // Any read failure other than the two caught below propagates unchanged, cancellation
            // included.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var document = System.Text.Json.JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                return document;
            }

            // An array or scalar root is disposed here and reported below as not an object.
            document.Dispose();
        }
        catch (System.Text.Json.JsonException)
        {
        }
        catch (HttpRequestException tooLarge)
        {
            throw new IdentityServiceException(
                IdentityFailure.Network,
                what + " failed: the answer could not be read (" + Clean(tooLarge.Message) + ").",
                innerException: tooLarge);
        }

        // Reached for malformed JSON, an empty body, or a non-object root.
        throw new IdentityServiceException(
            IdentityFailure.InvalidResponse,
            what + " failed: the answer is not a JSON object.");
    }

    // RFC 6749 §3.2 — string-valued optional fields; a field with another type is treated as absent.
    private static string? ReadString(System.Text.Json.JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()
            : null;

    // RFC 6749 §5.1 — expires_in is a number; some servers send it as a string, so either is read.
    private static TimeSpan? ReadSeconds(System.Text.Json.JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
        {
            return null;
        }

        // NumberStyles.None accepts only plain digits: "3600" parses, while " 3600", "+3600", "-1"
        // and "3600.0" do not.
        long seconds = 0;
        var parsed = value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Number => value.TryGetInt64(out seconds),
            System.Text.Json.JsonValueKind.String => long.TryParse(
                value.GetString(),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out seconds),
            _ => false,
        };

        // Accepts 1 to 31,536,000 seconds (365 days); 0, fractional numbers, and values outside
        // the range read as absent, same as a missing field.
        return parsed && seconds > 0 && seconds <= 365 * 24 * 3600 ? TimeSpan.FromSeconds(seconds) : null;
    }

    private static Uri? ReadAddress(System.Text.Json.JsonElement root, string name)
    {
        var text = ReadString(root, name);
        return text is not null
            && Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && OidcSettings.IsUsableAddress(uri)
                ? uri
                : null;
    }

    private static string Clean(string text)
    {
        // Control characters such as CR and LF are removed before measuring, so a 250-character
        // clean text becomes its first 200 characters plus "...".
        var kept = new string(text.Where(c => !char.IsControl(c)).ToArray());
        return kept.Length > MaxErrorTextLength ? kept[..MaxErrorTextLength] + "..." : kept;
    }

    /// <summary>
    /// FetchedAt is when the request began, not when it finished.
    /// </summary>
    private sealed record CachedEndpoints(OidcEndpoints Endpoints, DateTimeOffset FetchedAt);
}
