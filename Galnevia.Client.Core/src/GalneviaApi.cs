/*
 * Wraps the server's JSON REST routes in typed async calls that share one HttpClient until
 * Dispose. Each call builds its request with Create, which sets a relative route, an optional JSON
 * body and an optional bearer token, and sends it through SendAsync. SendAsync turns unreachable
 * servers, timeouts and non-success statuses into GalneviaApiException, and ReadAsync then
 * deserializes the body with RestJson.Options. Calls without an explicit token go through
 * SendAuthorizedAsync, which takes the token from Tokens and renews it at most once on a 401.
 * Vault calls go through SendVaultAsync, which turns one specific 503 into VaultOffException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Galnevia.Client.Core.Vault;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Core;

/// <summary>
/// The client's side of the server's REST surface: signing in, creating
/// enrollment codes, and managing devices.
/// </summary>
/// <remarks>
/// A client signs in. The server's devices enroll: a signed-in client asks
/// for an enrollment code with <see cref="CreateEnrollmentCodeAsync(string, CancellationToken)" />,
/// and the device that reads the code takes it to the server itself - it
/// never goes through this class.
/// </remarks>
public sealed partial class GalneviaApi : IVaultApi, IDisposable
{
    /// <summary>The header a registration token is sent in.</summary>
    public const string RegistrationTokenHeader = "X-Registration-Token";

    /// <summary>
    /// One instance serves every call, so its BaseAddress and Timeout must stay as the constructor
    /// set them.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Creates a client for the Galnevia server at <paramref name="serverUrl"/>.
    /// </summary>
    /// <param name="serverUrl">The public address of the server: https in
    /// production, http for a local lab.</param>
    /// <param name="handler">
    /// A custom message handler to send requests through - a proxy, or a
    /// handler with a trusted certificate.
    /// </param>
    /// <param name="tokens">The source of the bearer token, or <c>null</c>.</param>
    public GalneviaApi(Uri serverUrl, HttpMessageHandler? handler = null,
        IAccessTokenProvider? tokens = null)
    {
        // A relative address is rejected here, as is any scheme other than http or https, so every
        // route Create builds resolves to an http(s) request.
        ArgumentNullException.ThrowIfNull(serverUrl);

        if (!serverUrl.IsAbsoluteUri ||
            (serverUrl.Scheme != Uri.UriSchemeHttp && serverUrl.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("The server address must be an absolute http or https address.",
                nameof(serverUrl));
        }

        // Routes are joined onto this address, so it must end in a slash.
        ServerUrl = new Uri(serverUrl.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
        // Left null, only the overloads that take an explicit access token work; the rest throw
        // InvalidOperationException from SendAuthorizedAsync.
        Tokens = tokens;

        // With disposeHandler: false a caller-supplied handler outlives this client, and Dispose
        // leaves it alone; the caller keeps ownership. Without a handler, the HttpClient creates
        // and disposes its own.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = ServerUrl;
        // When this timeout expires, HttpClient throws TaskCanceledException even though the
        // caller's token was not cancelled, and SendAsync reports that as a "did not answer in
        // time" GalneviaApiException.
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>Gets the server this client talks to.</summary>
    public Uri ServerUrl { get; }

    /// <summary>
    /// Gets the source of the bearer token the signed-in calls carry, or
    /// <c>null</c> for a <see cref="GalneviaApi" /> made without one.
    /// </summary>
    public IAccessTokenProvider? Tokens { get; }

    /// <summary>
    /// Creates an account with a username and password, sending the
    /// registration token along when one is given.
    /// </summary>
    public async Task CreateAccountAsync(string username, string password, string? registrationToken = null,
        CancellationToken cancellationToken = default)
    {
        // The body is serialized through Create with RestJson.Options, the same options ReadAsync
        // uses to read answers.
        using var request = Create(HttpMethod.Post, "/api/v1/accounts",
            body: new CreateAccountRequest(username, password));

        if (registrationToken is not null)
        {
            // The value is added without parsing, so it is sent exactly as given. When it is null
            // the header is left out entirely.
            request.Headers.TryAddWithoutValidation(RegistrationTokenHeader, registrationToken);
        }

        // The response body is not read; the call is complete once SendAsync returns without
        // throwing, and any non-2xx answer has already thrown.
        using var response = await SendAsync(request, "Creating the account", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Signs into an account, naming this client's device. The returned
    /// access token is what the management calls below are made with.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string username, string password, string clientName,
        CancellationToken cancellationToken = default)
    {
        using var request = Create(HttpMethod.Post, "/api/v1/auth/login",
            body: new LoginRequest(username, password, clientName));
        using var response = await SendAsync(request, "Signing in", cancellationToken)
            .ConfigureAwait(false);

        // ReadAsync throws GalneviaApiException when the body is JSON null or cannot be parsed, so
        // a returned LoginResponse is never null.
        return await ReadAsync<LoginResponse>(response, "Signing in", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lists every device the signed-in account owns.
    /// </summary>
    /// <param name="accessToken">The access token from <see cref="LoginAsync" />.</param>
    public async Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(string accessToken,
        CancellationToken cancellationToken = default)
    {
        // The explicit-token overloads send the token as given and never renew it, so a stale
        // token shows up as a GalneviaApiException with StatusCode Unauthorized.
        ArgumentException.ThrowIfNullOrEmpty(accessToken);

        using var request = Create(HttpMethod.Get, "/api/v1/devices", accessToken);
        using var response = await SendAsync(request, "Listing the devices", cancellationToken)
            .ConfigureAwait(false);

        // The array is returned as is, typed as IReadOnlyList.
        return await ReadAsync<DeviceInfo[]>(response, "Listing the devices", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the devices the signed-in account owns, using the token from
    /// <see cref="Tokens"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// This <see cref="GalneviaApi" /> was made without a token provider:
    /// call the overload that takes the access token instead.
    /// </exception>
    public async Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(
        CancellationToken cancellationToken = default)
    {
        // Unlike the overload above, a 401 here triggers one renewal through Tokens and one retry.
        using var response = await SendAuthorizedAsync(HttpMethod.Get, "/api/v1/devices",
                "Listing the devices", cancellationToken)
            .ConfigureAwait(false);

        return await ReadAsync<DeviceInfo[]>(response, "Listing the devices", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the first page of the signed-in account's session journal.
    /// </summary>
    public Task<IReadOnlyList<SessionJournalEntry>> GetSessionsAsync(int limit = 200,
        CancellationToken cancellationToken = default) =>
        GetSessionsAsync(limit, null, cancellationToken);

    /// <summary>
    /// Gets the signed-in account's session journal, the page after
    /// <paramref name="before"/> when that is given.
    /// </summary>
    /// <param name="limit">How many entries.</param>
    /// <param name="before">
    /// The started-time of the last entry of the previous page, exactly as
    /// it was read from the server - or <c>null</c> for the first page.
    /// </param>
    public async Task<IReadOnlyList<SessionJournalEntry>> GetSessionsAsync(int limit,
        DateTimeOffset? before, CancellationToken cancellationToken = default)
    {
        // The invariant culture keeps the query number independent of the thread's culture
        // settings. The limit itself is not range-checked here; it is sent to the server as given.
        var route = "/api/v1/sessions?limit=" + limit.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        if (before.HasValue)
        {
            // The instant is converted to UTC and written in the round-trip "O" form, which ends
            // in Z and keeps all seven fractional digits. The original offset is dropped, but the
            // moment stays the same, so a value read from a previous page matches exactly;
            // EscapeDataString percent-encodes its colons for the query.
            route += "&before=" + Uri.EscapeDataString(before.Value.UtcDateTime.ToString(
                "O", System.Globalization.CultureInfo.InvariantCulture));
        }
        // The route already has its query string; SendAuthorizedAsync and Create pass it through
        // unchanged apart from dropping the leading slash.
        using var response = await SendAuthorizedAsync(HttpMethod.Get, route,
                "Reading the journal", cancellationToken)
            .ConfigureAwait(false);

        return await ReadAsync<SessionJournalEntry[]>(response, "Reading the journal", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the PCs the signed-in account has added by their number.
    /// </summary>
    public async Task<IReadOnlyList<AddedPcInfo>> GetAddedPcsAsync(
        CancellationToken cancellationToken = default)
    {
        // The list comes from the provider-token path, so a stale token is renewed once before
        // failing.
        using var response = await SendAuthorizedAsync(HttpMethod.Get, "/api/v1/added-pcs",
                "Listing the PCs added by number", cancellationToken)
            .ConfigureAwait(false);

        return await ReadAsync<AddedPcInfo[]>(response, "Listing the PCs added by number",
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Adds the PC at <paramref name="number"/> to the account's list - a
    /// name for the row, or <c>null</c> for none.
    /// </summary>
    public async Task<AddedPcInfo> AddPcAsync(string number, string? label,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(number);

        // The body object is sent even when label is null, so the request always carries JSON
        // content.
        using var response = await SendAuthorizedAsync(HttpMethod.Put, RestRoutes.AddedPc(number),
                "Adding the PC", cancellationToken, new AddPcRequest(label))
            .ConfigureAwait(false);

        return await ReadAsync<AddedPcInfo>(response, "Adding the PC", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the PC at <paramref name="number"/> off the account's list.
    /// </summary>
    public async Task RemoveAddedPcAsync(string number,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(number);

        // DELETE is sent without a body, and a non-2xx answer has already thrown by the time the
        // response is disposed.
        using var response = await SendAuthorizedAsync(HttpMethod.Delete,
                RestRoutes.AddedPc(number),
                "Removing the PC from the list", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Gives a device the account owns a name of its own.
    /// </summary>
    public async Task SetDeviceLabelAsync(string deviceId, string? label,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        // A null label is serialized into the body rather than left out, and the body is sent
        // either way.
        using var response = await SendAuthorizedAsync(HttpMethod.Put, RestRoutes.DeviceLabel(deviceId),
                "Naming the device", cancellationToken, new DeviceLabelRequest(label))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Removes one of the signed-in account's devices from the server.
    /// </summary>
    /// <param name="accessToken">The access token from <see cref="LoginAsync" />.</param>
    /// <param name="deviceId">The identifier of the device to remove.</param>
    public async Task RemoveDeviceAsync(string accessToken, string deviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(accessToken);
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        // This is the explicit-token path: there is no renewal and no provider is needed.
        using var request = Create(HttpMethod.Delete, RestRoutes.Device(deviceId), accessToken);
        using var response = await SendAsync(request, "Removing the device", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Removes one of the signed-in account's devices, using the token from
    /// <see cref="Tokens"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// This <see cref="GalneviaApi" /> was made without a token provider:
    /// call the overload that takes the access token instead.
    /// </exception>
    public async Task RemoveDeviceAsync(string deviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        using var response = await SendAuthorizedAsync(HttpMethod.Delete, RestRoutes.Device(deviceId),
                "Removing the device", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Drops this device from the account. Whether something was left is
    /// in the reply.
    /// </summary>
    /// <returns>
    /// <c>true</c> when a pairing was dropped - <see cref="DeviceLeaveResponse.Left"/>.
    /// </returns>
    public async Task<bool> LeaveDeviceAsync(string deviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        using var response = await SendAuthorizedAsync(HttpMethod.Post, RestRoutes.LeaveDevice(deviceId),
                "Leaving the device", cancellationToken)
            .ConfigureAwait(false);

        // Only the Left flag of the reply is returned; the rest of the DeviceLeaveResponse is
        // discarded.
        return (await ReadAsync<DeviceLeaveResponse>(response, "Leaving the device",
            cancellationToken).ConfigureAwait(false)).Left;
    }

    /// <summary>
    /// Asks the server for a one-time code for one of the signed-in
    /// account's new devices to enroll with.
    /// </summary>
    /// <param name="accessToken">The access token from <see cref="LoginAsync" />.</param>
    public async Task<EnrollmentCodeResponse> CreateEnrollmentCodeAsync(string accessToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(accessToken);

        // The POST carries no body; the token alone identifies the account the code is issued for.
        using var request = Create(HttpMethod.Post, "/api/v1/devices/enrollment-codes", accessToken);
        using var response = await SendAsync(request, "Creating the enrollment code", cancellationToken)
            .ConfigureAwait(false);

        return await ReadAsync<EnrollmentCodeResponse>(response, "Creating the enrollment code", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Asks for a one-time code for one of the signed-in account's new
    /// devices to enroll with, using the provider's token.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// This <see cref="GalneviaApi" /> was made without a token provider:
    /// call the overload that takes the access token instead.
    /// </exception>
    public async Task<EnrollmentCodeResponse> CreateEnrollmentCodeAsync(
        CancellationToken cancellationToken = default)
    {
        // This is the same route as the explicit-token overload, but the token comes from the
        // provider, with the one-time renewal on 401.
        using var response = await SendAuthorizedAsync(HttpMethod.Post, "/api/v1/devices/enrollment-codes",
                "Creating the enrollment code", cancellationToken)
            .ConfigureAwait(false);

        return await ReadAsync<EnrollmentCodeResponse>(response, "Creating the enrollment code", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the server for the PC's recent logs.
    /// </summary>
    /// <param name="deviceId">
    /// One of the signed-in account's own devices.
    /// </param>
    public async Task<CollectLogsResponse> RequestLogsAsync(string deviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        // The call returns whatever CollectLogsResponse the server sends back; nothing here waits
        // beyond that single request.
        using var response = await SendAuthorizedAsync(HttpMethod.Post, RestRoutes.CollectLogs(deviceId),
                "Asking for the logs", cancellationToken)
            .ConfigureAwait(false);

        return await ReadAsync<CollectLogsResponse>(response, "Asking for the logs",
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the PC to check for, and take, an update. The answer comes the
    /// moment the PC has been asked; this does not wait for the update.
    /// </summary>
    /// <param name="deviceId">One of the signed-in account's own devices.</param>
    public async Task<DeviceUpdateResponse> RequestHostUpdateAsync(string deviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        // The call returns once the server has answered the single request.
        using var response = await SendAuthorizedAsync(HttpMethod.Post, RestRoutes.UpdateDevice(deviceId),
                "Asking the PC to update", cancellationToken)
            .ConfigureAwait(false);

        return await ReadAsync<DeviceUpdateResponse>(response, "Asking the PC to update",
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the account's vault - every item changed since revision
    /// <paramref name="since"/>. Use <c>0</c> to read all of it. Fails
    /// with <see cref="VaultOffException" /> when the server has the vault
    /// turned off.
    /// </summary>
    public async Task<VaultResponse> GetVaultAsync(long since,
        CancellationToken cancellationToken = default)
    {
        // A negative revision is rejected before any request is made; 0 asks for every item.
        ArgumentOutOfRangeException.ThrowIfNegative(since);

        var route = "/api/v1/vault?since=" + since.ToString(
            System.Globalization.CultureInfo.InvariantCulture);

        // SendVaultAsync turns the server's specific "vault is off" 503 into VaultOffException;
        // every other failure arrives as GalneviaApiException.
        using var response = await SendVaultAsync(HttpMethod.Get, route, "Reading the vault",
                cancellationToken)
            .ConfigureAwait(false);

        return await ReadAsync<VaultResponse>(response, "Reading the vault", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps an item in the vault - a successful result with the stored
    /// item when it did, or an unsuccessful one with the value the server
    /// holds under the id instead when the server answers with a conflict.
    /// Fails when the server has the vault turned off.
    /// </summary>
    public async Task<VaultPutResult> PutVaultItemAsync(string id, VaultPutRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentNullException.ThrowIfNull(request);

        // Listing Conflict as also accepted makes SendAsync hand back the 409 response instead of
        // throwing, so its body can be read below.
        using var response = await SendVaultAsync(HttpMethod.Put, RestRoutes.VaultItem(id),
                "Keeping the item in the vault", cancellationToken, request,
                alsoAccepted: HttpStatusCode.Conflict)
            .ConfigureAwait(false);

        // 409 is not an error here: it carries the record the server holds instead.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            // The 409 body is parsed as a VaultConflict, whose Current field holds the record the
            // server already has under this id.
            var conflict = await ReadAsync<VaultConflict>(response, "Keeping the item in the vault",
                cancellationToken).ConfigureAwait(false);

            // A conflict body without Current is treated as unreadable and throws with status 409,
            // so an unsuccessful VaultPutResult always carries a record.
            return new VaultPutResult(false, conflict.Current ?? throw new GalneviaApiException(
                "Keeping the item in the vault failed: the server sent an answer that could not be read.",
                response.StatusCode));
        }

        // Only a 2xx answer reaches this point; its body is the item as stored, which the result
        // returns as successful.
        var item = await ReadAsync<VaultItem>(response, "Keeping the item in the vault",
                cancellationToken)
            .ConfigureAwait(false);

        return new VaultPutResult(true, item);
    }

    /// <summary>
    /// Takes an item out of the vault, returning the record as it ended up.
    /// </summary>
    public async Task<VaultItem> DeleteVaultItemAsync(string id,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);

        // DELETE goes through the vault path too, so a server with the vault off raises
        // VaultOffException here as well.
        using var response = await SendVaultAsync(HttpMethod.Delete, RestRoutes.VaultItem(id),
                "Deleting the item from the vault", cancellationToken)
            .ConfigureAwait(false);

        return await ReadAsync<VaultItem>(response, "Deleting the item from the vault",
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the server whether it is healthy. An unreachable server, or
    /// one answering with anything but an ok, is simply not healthy.
    /// </summary>
    public async Task<bool> IsHealthyAsync(CancellationToken cancellationToken = default)
    {
        // Only GalneviaApiException counts as unhealthy. A cancellation through the caller's own
        // token is excluded by SendAsync's filter and surfaces as an OperationCanceledException
        // instead of false.
        try
        {
            // No token is attached, and the body is never read; any 2xx status means healthy.
            using var request = Create(HttpMethod.Get, "/api/v1/health");
            using var response = await SendAsync(request, "The health check", cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (GalneviaApiException)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Builds a fresh request message for each send, because HttpClient refuses to send the same
    /// HttpRequestMessage twice; SendAuthorizedAsync depends on this when it retries.
    /// </summary>
    private static HttpRequestMessage Create(HttpMethod method, string route, string? accessToken = null,
        object? body = null)
    {
        var request = new HttpRequestMessage(method, route.TrimStart('/'));

        if (body is not null)
        {
            // The body is serialized with its runtime type and RestJson.Options, so requests use
            // the same JSON settings that ReadAsync uses for answers.
            request.Content = JsonContent.Create(body, body.GetType(), options: RestJson.Options);
        }

        if (accessToken is not null)
        {
            // The token travels in the standard Authorization header under the Bearer scheme; with
            // no token the header is left off.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        return request;
    }

    /// <summary>
    /// A call made with the provider's token. A 401 renews the token once
    /// and retries; a token the server still refuses is shown as such.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthorizedAsync(HttpMethod method, string route,
        string what, CancellationToken cancellationToken, object? body = null,
        HttpStatusCode? alsoAccepted = null)
    {
        // This is where the provider-token methods fail when no provider was given; the message
        // points to the explicit-token overloads.
        var tokens = Tokens ?? throw new InvalidOperationException(
            "This GalneviaApi was made without a token provider: give the call an access token, or make it with a provider.");

        // The first attempt uses whatever token the provider hands out; renewal happens only after
        // the server refuses it.
        var token = await tokens.GetAccessTokenAsync(TimeSpan.Zero, cancellationToken)
            .ConfigureAwait(false);

        // The loop makes at most two sends. The catch filter requires attempt == 0, so a 401 on
        // the second attempt, or any other failure on either attempt, propagates to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The request is rebuilt on each pass with the current token and the same body
                // object, which is re-serialized for the retry.
                using var request = Create(method, route, accessToken: token, body: body);
                return await SendAsync(request, what, cancellationToken, alsoAccepted)
                    .ConfigureAwait(false);
            }
            catch (GalneviaApiException e) when (e.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // One renewal, one retry: a token the server still
                // refuses is not stale, and is shown as such.
                var renewed = await tokens.RenewAccessTokenAsync(token, cancellationToken)
                    .ConfigureAwait(false);
                // When the provider has no new token, or returns the same one, a retry would send
                // an identical request, so the original 401 exception is rethrown unchanged.
                if (renewed is null || string.Equals(renewed, token, StringComparison.Ordinal))
                {
                    throw;
                }
                // The renewed token replaces the old one and the loop sends again as attempt 1.
                token = renewed;
            }
        }
    }

    /// <summary>
    /// A call on the account's vault: a 503 saying the vault is off on the
    /// server becomes a <see cref="VaultOffException" />; every other
    /// failure carries up as it is.
    /// </summary>
    private async Task<HttpResponseMessage> SendVaultAsync(HttpMethod method, string route, string what,
        CancellationToken cancellationToken, object? body = null,
        HttpStatusCode? alsoAccepted = null)
    {
        try
        {
            // alsoAccepted is passed through so a vault PUT's 409 still reaches PutVaultItemAsync
            // as a response instead of an exception.
            return await SendAuthorizedAsync(method, route, what, cancellationToken, body, alsoAccepted)
                .ConfigureAwait(false);
        }
        catch (GalneviaApiException e)
            when (e.StatusCode == HttpStatusCode.ServiceUnavailable
                && string.Equals(e.Detail, "The vault is off on this server.", StringComparison.Ordinal))
        {
            // The match is an exact ordinal comparison on status and Detail text. Any other 503,
            // or a differently worded one, propagates as the original GalneviaApiException.
            throw new VaultOffException(e);
        }
    }

    /// <summary>Sends a request and checks it succeeded, turning failures into exceptions.</summary>
    /// <param name="alsoAccepted">A status other than 2xx to hand back as the answer it is.</param>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string what,
        CancellationToken cancellationToken, HttpStatusCode? alsoAccepted = null)
    {
        HttpResponseMessage response;
        // Only transport failures are translated here: HttpRequestException becomes an
        // "unreachable" error with no status code, and a cancellation that did not come from the
        // caller's token becomes a timeout error.
        try
        {
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            // The GalneviaApiException is built with no status code, so its StatusCode will not
            // match Unauthorized or ServiceUnavailable, and the retry and vault-off filters never
            // catch it.
            throw new GalneviaApiException($"{what} failed: the server at {ServerUrl} could not be reached: {e.Message}", innerException: e);
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout, not the caller's.
            throw new GalneviaApiException($"{what} failed: the server at {ServerUrl} did not answer in time.", innerException: e);
        }

        // With alsoAccepted null the lifted comparison is always false, so only 2xx statuses are
        // returned by default.
        if (response.IsSuccessStatusCode || response.StatusCode == alsoAccepted)
        {
            // The caller now owns the response and must dispose it; every caller in this class
            // does so with a using declaration.
            return response;
        }

        // The failed response is disposed once its error text has been read, before the exception
        // leaves this method.
        using (response)
        {
            var error = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            // The message holds the numeric status and the error text, while Detail holds the text
            // alone; SendVaultAsync matches on Detail.
            throw new GalneviaApiException($"{what} failed: {(int)response.StatusCode} {error}", response.StatusCode, detail: error);
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, string what,
        CancellationToken cancellationToken) where T : class
    {
        try
        {
            // A body that is literally JSON null deserializes to null and is reported as an empty
            // answer; a body that is not valid JSON, including an empty one, raises JsonException
            // instead.
            var value = await response.Content.ReadFromJsonAsync<T>(RestJson.Options, cancellationToken)
                .ConfigureAwait(false);
            return value ?? throw new GalneviaApiException($"{what} failed: the server sent an empty answer.",
                response.StatusCode);
        }
        catch (JsonException e)
        {
            // Malformed JSON keeps the response's status code and the JsonException as the inner
            // exception.
            throw new GalneviaApiException($"{what} failed: the server sent an answer that could not be read.",
                response.StatusCode, e);
        }
    }

    /// <summary>Reads the message out of an error answer, tolerating any body at all.</summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            // The error body is expected to be an ErrorResponse whose Error field carries the
            // server's message.
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(RestJson.Options, cancellationToken)
                .ConfigureAwait(false);
            // A missing, blank or whitespace-only Error field falls through to the reason phrase
            // below.
            if (!string.IsNullOrWhiteSpace(error?.Error))
            {
                return error.Error;
            }
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or HttpRequestException)
        {
            // Most likely not a JSON error answer at all; the status code is enough.
        }

        // For example, a proxy's HTML 502 page fails to parse and yields "Bad Gateway", so the
        // caller sees "Listing the devices failed: 502 Bad Gateway"; with no reason phrase the
        // text is just "error".
        return response.ReasonPhrase ?? "error";
    }
}
