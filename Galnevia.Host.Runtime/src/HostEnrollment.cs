/*
 * Enrolls a host with its server in one of two ways, by password sign-in or by a one-time code,
 * and writes the returned device id and secret to the data directory. Both public entry points
 * validate their input through Check and then give EnrollCoreAsync an exchange delegate.
 * EnrollCoreAsync owns the HttpClient, runs the optional preflight, opens the identity key, passes
 * its public key to the exchange and saves the resulting config. Every POST goes through
 * PostAsync, which turns a failed status into a HostEnrollmentException built from ReadErrorAsync,
 * Hint and Printable. FindEnrolled lets a caller see whether an enrollment is already on disk.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Galnevia.Crypto;
using Galnevia.Protocol.Rest;

namespace Galnevia.Host.Runtime;

/// <summary>A host could not be enrolled (or its enrollment file exists but cannot be read).</summary>
public sealed class HostEnrollmentException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>Everything the first <c>enroll</c> needs, gathered from the command line.</summary>
public sealed record HostEnrollmentRequest(
    string ServerUrl, string UserName, string Password, string DeviceName, string DataDirectory)
{
    /// <summary>The limits and codec rules the host offers (persisted in its enrollment file).</summary>
    public HostConfigOptions Options { get; init; } = new();

    /// <summary>Leaves the password out, so that printing the request does not show it.</summary>
    public override string ToString() =>
        $"{nameof(HostEnrollmentRequest)} {{ ServerUrl = {ServerUrl}, UserName = {UserName}, DeviceName = {DeviceName}, DataDirectory = {DataDirectory} }}";
}

/// <summary>
/// An enrollment by code: the code a signed-in person obtained and the URL of the server that
/// issued it. The device is ordinary either way — it keeps what the exchange returns; the code
/// is spent on enrolling, not kept.
/// </summary>
public sealed record HostCodeEnrollmentRequest(string ServerUrl, string Code, string DeviceName, string DataDirectory)
{
    /// <summary>The limits and codec rules the host offers (persisted in its enrollment file).</summary>
    public HostConfigOptions Options { get; init; } = new();
    /// <summary>
    /// Present when the code invites THIS device to join another one: the exchange then keeps
    /// that identity instead of coining a new one.
    /// </summary>
    public HostConfig? Joining { get; init; }

    /// <summary>Leaves the code out, so that printing the request does not show it.</summary>
    public override string ToString() =>
        $"{nameof(HostCodeEnrollmentRequest)} {{ ServerUrl = {ServerUrl}, DeviceName = {DeviceName}, DataDirectory = {DataDirectory} }}";
}

/// <summary>
/// The enrollment protocol, apart from Program.cs so it can be exercised against a fake
/// server.
///
/// Plain /enroll: sign in (the password is never stored), check that the server still asks for
/// a password, then exchange the login for a device identity bound to the host's identity key,
/// and persist it. Neither the password nor the access token is persisted.
///
/// /enroll-with-code: nobody signs in. A code a signed-in person minted stands for that person;
/// the host posts the code with its public key and gets the same kind of answer.
/// </summary>
public static class HostEnrollment
{
    /// <summary>
    /// The environment variable that carries an enrollment code — the one way to give it that
    /// keeps it out of the command line, and so out of the system's process table and its
    /// command-line ledger.
    /// </summary>
    public const string CodeVariable = "GALNEVIA_ENROLL_CODE";

    /// <summary>
    /// The longest an enrollment code may be and still be kept. Codes the server mints are
    /// short random strings; a pasted certificate or blob is not a code, and it must not end
    /// up in a config file.
    /// </summary>
    private const int MaxCodeLength = 64;

    /// <summary>
    /// How much of a server's own words is shown. The server controls that text; nothing it
    /// sends is printed wider, nor followed as instructions.
    /// </summary>
    private const int MaxServerTextLength = 300;

    /// <summary>
    /// The host's enrollment, or null for a blank slate: a file the configuration rejects is not one.
    /// </summary>
    public static HostConfig? FindEnrolled(string dataDirectory)
    {
        // A null or empty directory is a caller error and throws an ArgumentException; it is not
        // read as "not enrolled".
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        // Only HostConfigException becomes null, so an unreadable file lets the caller enroll
        // afresh; any other exception type still propagates.
        try
        {
            return HostConfig.Load(dataDirectory);
        }
        catch (HostConfigException)
        {
            return null; // nothing there, or nothing enrolled there: a blank slate
        }
    }

    /// <summary>Signs in to the server and enrolls the host, persisting its identity in the data directory.</summary>
    public static async Task<HostConfig> EnrollAsync(
        HostEnrollmentRequest request, HttpMessageHandler? handler = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Check runs before any network call, so a bad URL or a blank name fails without
        // contacting the server. The trimmed name it returns, not request.DeviceName, is what is
        // sent and saved.
        var (server, deviceName) = Check(request.ServerUrl, request.DeviceName, request.DataDirectory);

        // The preflight runs inside EnrollCoreAsync before the data directory or identity key is
        // touched, so a server without passwords refuses before anything is written locally.
        return await EnrollCoreAsync(
            server, deviceName, request.DataDirectory, request.Options, handler, cancellationToken,
            preflight: http => RefuseWhenThereAreNoPasswordsAsync(http, cancellationToken),
            exchange: async (http, identityKey) =>
            {
                // The sign-in also carries the device name. Its AccessToken is used only as the
                // bearer of the enroll call below, and it goes out of scope when this lambda
                // returns.
                var login = await PostAsync<LoginResponse>(
                    http, "/api/v1/auth/login",
                    new LoginRequest(request.UserName, request.Password, deviceName),
                    accessToken: null, "Signing in", cancellationToken).ConfigureAwait(false);
                // The route keeps its leading slash here; PostAsync trims it for the request, and
                // Hint compares it exactly as written.
                return await PostEnrollmentAsync(
                    http, "/api/v1/devices/enroll", new EnrollDeviceRequest(deviceName, identityKey),
                    login.AccessToken, "Enrolling the device", cancellationToken).ConfigureAwait(false);
            }).ConfigureAwait(false);
    }

    /// <summary>Enrolls by code, and — when the code invites THIS device to join — replaces the device's old identity with the new one.</summary>
    public static async Task<HostConfig> EnrollWithCodeAsync(
        HostCodeEnrollmentRequest request, HttpMessageHandler? handler = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var (server, deviceName) = Check(request.ServerUrl, request.DeviceName, request.DataDirectory);

        // The byte-order mark is stripped separately because Trim does not remove it
        // (char.IsWhiteSpace is false for U+FEFF). Such a mark can lead text read from a file or
        // pasted from a document.
        var code = (request.Code ?? string.Empty).TrimStart('\uFEFF').Trim();
        // A null code or one made only of spaces ends up empty here and is refused before any
        // network call.
        if (code.Length == 0)
        {
            throw new HostEnrollmentException("An enrollment code is required.");
        }
        // The length is measured after trimming, so "  abc  " counts as 3. A 65-character code is
        // refused without contacting the server.
        if (code.Length > MaxCodeLength)
        {
            throw new HostEnrollmentException("That is not an enrollment code: it is far too long.");
        }

        // The swap needs BOTH halves of the device's identity (its stable id and its secret): half
        // of one with half of the other names a device that is nobody's. A half of a half is
        // treated as nothing there, so the device is enrolled as NEW rather than refused at the
        // first call that happens to use the missing half.
        var joining = request.Joining is { DeviceId: { Length: > 0 }, DeviceSecret: { Length: > 0 } }
            ? request.Joining
            : null;

        // No preflight is given, so the code path never asks the server for its login mode. The
        // joining id and secret are sent only when both halves are present; otherwise both go out
        // as null. Hint recognises this call by comparing the route string exactly, so the two
        // spellings must stay identical.
        return await EnrollCoreAsync(
            server, deviceName, request.DataDirectory, request.Options, handler, cancellationToken,
            preflight: null,
            exchange: (http, identityKey) => PostEnrollmentAsync(
                http, "/api/v1/devices/enroll-with-code",
                new EnrollWithCodeRequest(code, deviceName, identityKey,
                    joining?.DeviceId, joining?.DeviceSecret),
                accessToken: null, "Enrolling the device with the code", cancellationToken),
            joining: joining).ConfigureAwait(false);
    }

    /// <summary>What enrolling needs before the exchange: a usable server URL and a device name.</summary>
    private static (Uri Server, string DeviceName) Check(
        string? serverUrl, string? deviceName, string dataDirectory)
    {
        // The directory is checked here as well, so both entry points reject it before parsing the
        // URL.
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        var server = HostConfig.ParseServerUrl(serverUrl ?? string.Empty);
        // Surrounding whitespace is dropped, so "  Office PC " is sent as "Office PC", and a name
        // of only spaces throws.
        var name = (deviceName ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            throw new HostEnrollmentException("A device name is required.");
        }
        return (server, name);
    }

    /// <summary>
    /// Sign-in or the code, the write-back and the secret: all one, so the two ways cannot
    /// drift apart on the parts that must match exactly. The two differ only in what the
    /// exchange posts — <paramref name="preflight"/> holds the password-login host's check
    /// that the server still asks for a password (the code path skips it).
    /// </summary>
    private static async Task<HostConfig> EnrollCoreAsync(
        Uri server, string deviceName, string dataDirectory, HostConfigOptions? options,
        HttpMessageHandler? handler, CancellationToken cancellationToken,
        Func<HttpClient, Task>? preflight,
        Func<HttpClient, string, Task<EnrollDeviceResponse>> exchange,
        HostConfig? joining = null)
    {
        // With disposeHandler false, the caller's handler, such as a fake server in tests,
        // outlives this client and can be reused.
        using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.BaseAddress = new Uri(server.ToString().TrimEnd('/') + "/");
        // The 30-second limit applies to each request. When it expires, HttpClient throws
        // TaskCanceledException, which is caught below.
        http.Timeout = TimeSpan.FromSeconds(30);

        try
        {
            if (preflight is not null)
            {
                await preflight(http).ConfigureAwait(false);
            }

            // The identity key path lies inside the data directory, so the directory must exist
            // before the key file is opened.
            Directory.CreateDirectory(dataDirectory);
            // The key is disposed when the method returns, after the exchange has used its
            // exported public key.
            using var identity = IdentityKeyFile.LoadOrCreate(HostConfig.GetIdentityKeyPath(dataDirectory));
            // The exchange receives only the exported public key; the key object itself never
            // leaves this method.
            var enrolled = await exchange(http, identity.ExportPublicKey()).ConfigureAwait(false);

            // A code for THIS device names its id: the identity is replaced, and the host keeps
            // the name it has now. Otherwise the device is new.
            var swap = joining is not null
                       && string.Equals(enrolled.DeviceId, joining.DeviceId, StringComparison.Ordinal);

            var config = new HostConfig
            {
                ServerUrl = server.ToString().TrimEnd('/'),
                DeviceId = enrolled.DeviceId,
                DeviceSecret = enrolled.DeviceSecret,
                DeviceName = swap ? joining!.DeviceName : deviceName,
                Options = options,
            };
            // The save happens after the server has already enrolled the device, so a failure here
            // leaves a device on the account with no local record.
            try
            {
                // A save failure is re-thrown as a HostConfigException, not a
                // HostEnrollmentException, with the device id appended so the operator can find
                // and remove it on the server.
                config.Save(dataDirectory);
            }
            catch (HostConfigException exception)
            {
                // Too late to take it back.
                throw new HostConfigException(
                    exception.Message + " The server has already enrolled the device (" + enrolled.DeviceId +
                    "); it stays on the account until it is removed there.", exception);
            }
            return config;
        }
        catch (HttpRequestException exception)
        {
            // This catches a connection failure from any step: the preflight GET, the sign-in or
            // the enroll POST.
            throw new HostEnrollmentException(
                $"The server at {server} could not be reached: {exception.Message}", exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates HttpClient's own timeout from a cancellation the caller asked
            // for; the caller's cancellation propagates unchanged.
            throw new HostEnrollmentException($"The server at {server} did not answer in time.", exception);
        }
    }

    /// <summary>
    /// The server's login mode, asked ONLY to refuse honestly: against a server that keeps no
    /// passwords there is nothing to send one to, and nobody to type one for. An unsuccessful
    /// or unreadable answer is met with silence, because the question is not load-bearing: a
    /// missing endpoint is exactly how a server WITH passwords looks, and the real login then
    /// explains itself.
    /// </summary>
    private static async Task RefuseWhenThereAreNoPasswordsAsync(
        HttpClient http, CancellationToken cancellationToken)
    {
        AuthConfigResponse? mode;
        try
        {
            // The leading slash is trimmed so that the route resolves under the base address path,
            // as with the POST routes.
            using var response = await http.GetAsync(
                "/api/v1/auth/config".TrimStart('/'), cancellationToken).ConfigureAwait(false);
            // A 404 is what a server without this endpoint returns, and any other failure status
            // is treated the same way: no refusal, and the login goes ahead.
            if (!response.IsSuccessStatusCode)
            {
                return;
            }
            // A JSON null body yields a null mode, which falls through the check below and
            // returns.
            mode = await response.Content.ReadFromJsonAsync<AuthConfigResponse>(
                RestJson.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // This covers a body that cannot be parsed as this answer. Connection errors are not
            // caught here; they reach EnrollCoreAsync's handler.
            return;
        }
        // Only an exact, case-sensitive "oidc" refuses. A null answer or any other mode returns,
        // and the password login proceeds.
        if (!string.Equals(mode?.Mode, "oidc", StringComparison.Ordinal))
        {
            return;
        }

        // The issuer comes from the server, so it is cleaned by Printable before it is shown.
        var where = string.IsNullOrWhiteSpace(mode.Issuer)
            ? "an identity service"
            : "the identity service (" + Printable(mode.Issuer) + ")";
        throw new HostEnrollmentException(
            "This server keeps no passwords: people sign in at " + where + ". " +
            "Enroll the device with an enrollment code instead (enroll --code); " +
            "a person who is signed in asks the server for one.");
    }

    /// <summary>
    /// Posts one enrollment body and reads the device answer back, refusing an answer that
    /// lacks the device id or the secret.
    /// </summary>
    private static async Task<EnrollDeviceResponse> PostEnrollmentAsync(
        HttpClient http, string route, object body, string? accessToken, string what,
        CancellationToken cancellationToken)
    {
        var enrolled = await PostAsync<EnrollDeviceResponse>(
            http, route, body, accessToken, what, cancellationToken).ConfigureAwait(false);
        // A blank or whitespace-only id or secret counts as missing, so nothing incomplete ever
        // reaches HostConfig or the saved file.
        return string.IsNullOrWhiteSpace(enrolled.DeviceId) || string.IsNullOrWhiteSpace(enrolled.DeviceSecret)
            ? throw new HostEnrollmentException($"{what} failed: the server sent an answer without a device id or a secret.")
            : enrolled;
    }

    /// <summary>
    /// POSTs a JSON body to one route with an optional bearer token and returns the
    /// answer as <typeparamref name="T"/>, throwing on any failure — each step's
    /// failure is an <see cref="HostEnrollmentException"/> carrying the server's own
    /// reason, because that is what the operator needs to see.
    /// </summary>
    private static async Task<T> PostAsync<T>(
        HttpClient http, string route, object body, string? accessToken, string what,
        CancellationToken cancellationToken)
        where T : class
    {
        // The body is serialized by its runtime type, because the parameter is typed object and
        // would otherwise lose the record's properties.
        using var request = new HttpRequestMessage(HttpMethod.Post, route.TrimStart('/'))
        {
            Content = JsonContent.Create(body, body.GetType(), options: RestJson.Options),
        };
        // The sign-in and code routes pass a null token and send no Authorization header; only the
        // enroll call after sign-in carries one.
        if (accessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The message joins what, the status number, the reason and the hint. For example, a
            // spent code reads "Enrolling the device with the code failed: 403 <reason> A code
            // works once…", because Hint's text begins with a space.
            var reason = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            throw new HostEnrollmentException(
                $"{what} failed: {(int)response.StatusCode} {reason}{Hint(route, response)}");
        }

        try
        {
            // A JSON literal null deserializes to null and is reported as an empty answer rather
            // than as an unreadable one.
            var answer = await response.Content.ReadFromJsonAsync<T>(RestJson.Options, cancellationToken).ConfigureAwait(false);
            return answer ?? throw new HostEnrollmentException($"{what} failed: the server sent an empty answer.");
        }
        catch (JsonException exception)
        {
            throw new HostEnrollmentException($"{what} failed: the server sent an answer that could not be read.", exception);
        }
    }

    /// <summary>The server's own account of a failure when it sent one; its body is
    /// JSON, but a reverse proxy in front of the server may answer in plain text.</summary>
    private static async Task<string> ReadErrorAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // Server-sent error text goes through Printable. A body that is not JSON, such as a
            // proxy's plain-text page, is swallowed by the catch below.
            var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(RestJson.Options, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(error?.Error))
            {
                return Printable(error.Error);
            }
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or HttpRequestException)
        {
        }
        // The fallback is the status line's reason phrase, for example "Bad Gateway", or "error"
        // when there is none.
        return response.ReasonPhrase ?? "error";
    }

    /// <summary>
    /// What the operator should do next, for the failures that have an obvious reason: a 403
    /// from the code route is a code that is spent or past its deadline, and a 404 or 405 is a
    /// server that does not speak the code protocol or a wrong address.
    /// </summary>
    private static string Hint(string route, HttpResponseMessage response)
    {
        // Only the code route gets this advice; a 403 from the sign-in or the plain enroll route
        // gets no hint.
        if (response.StatusCode == HttpStatusCode.Forbidden && route == "/api/v1/devices/enroll-with-code")
        {
            return " A code works once and for a short time only: ask for a new one.";
        }

        // The or pattern applies to the status alone, and && then requires the code route. A 404
        // from the login route therefore gets no hint.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
            && route == "/api/v1/devices/enroll-with-code")
        {
            return " The server does not offer enrollment with a code (is it an older version?), or this is not its address.";
        }

        // When the server says how long to wait, pass that on instead of a vague "later".
        if (response.StatusCode is HttpStatusCode.TooManyRequests &&
            response.Headers.RetryAfter?.Delta is { } wait)
        {
            // Seconds are rounded up, with a minimum of 1. A Retry-After of 2.3 s prints "3 s",
            // and one of 0 s prints "1 s". A Retry-After given as a date has no Delta and gives no
            // hint.
            return $" Try again in {Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds))} s.";
        }

        // An empty hint keeps the message ending right after the reason.
        return string.Empty;
    }

    /// <summary>A server's own words, made safe for a terminal: control characters (which
    /// can rewrite what the operator reads) become spaces, and the length is bounded.</summary>
    private static string Printable(string text)
    {
        // The capacity allows for the three-character ellipsis beyond the 300-character limit.
        var builder = new StringBuilder(Math.Min(text.Length, MaxServerTextLength + 3));
        var trimmed = text.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            // The check comes before each append, so exactly 300 characters print whole, while a
            // 301-character text prints its first 300 followed by "...".
            if (builder.Length == MaxServerTextLength)
            {
                builder.Append("...");
                break;
            }
            // Newlines, tabs and escape characters all become single spaces, so the text stays on
            // the operator's line.
            builder.Append(char.IsControl(c) ? ' ' : c);
        }
        return builder.ToString();
    }
}
