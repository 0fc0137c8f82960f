/*
 * Takes the place of an identity service and a browser so the sign-in checks can run without
 * either. StandInIdentityService is an HTTP message handler: it serves the discovery document and
 * issues tokens for the fixed code or for refresh tokens it issued itself. It records every grant
 * type it is asked for and counts revocations; all of this state is guarded by one lock.
 * StandInBrowser records each address it is asked to open and, when SignsIn is set, calls the
 * redirect address in the background with the fixed code and the request's own state. The sign-in
 * code then redeems that code through the handler.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Galnevia.Client.Core;
using Galnevia.Client.Payload;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// A stand-in for the identity service: it answers the discovery document, redeems the
/// code of the checks and the refresh tokens it issued itself, and counts revocations,
/// so the checks of the sign-in do not stand on somebody's installation of a service.
/// </summary>
internal sealed class StandInIdentityService : HttpMessageHandler
{
    public const string Issuer = "https://id.example/";
    public const string Code = "code-of-the-checks";
    public const string UserName = "alice";

    /// <summary>
    /// Guards the token sets, the grant list and the issue counter, because requests can arrive on
    /// several threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<string> _accessTokens = new(StringComparer.Ordinal);
    private readonly HashSet<string> _refreshTokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Every grant type asked for is kept in order, including refused and empty ones.
    /// </summary>
    private readonly List<string> _grants = new();
    private int _issued;
    private int _revocations;

    public string Subject { get; set; } = "subject-1";

    public string[] Grants { get { lock (_gate) return _grants.ToArray(); } }

    /// <summary>
    /// Incremented only under the lock, but read here without it, so a volatile read is used to see
    /// the latest count.
    /// </summary>
    public int Revocations => Volatile.Read(ref _revocations);

    public bool Issued(string token) { lock (_gate) return _accessTokens.Contains(token); }

    /// <summary>
    /// The form body is read before the lock is taken, because awaiting is not allowed inside a
    /// lock.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var address = request.RequestUri!.AbsoluteUri;
        var form = request.Content is null ? new Dictionary<string, string>()
            : ParseForm(await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

        lock (_gate)
        {
            if (request.Method == HttpMethod.Get &&
                address == Issuer + ".well-known/openid-configuration")
            {
                return Json(HttpStatusCode.OK, new
                {
                    issuer = Issuer,
                    authorization_endpoint = Issuer + "connect/authorize",
                    token_endpoint = Issuer + "connect/token",
                    revocation_endpoint = Issuer + "connect/revoke"
                });
            }

            if (request.Method == HttpMethod.Post && address == Issuer + "connect/token")
            {
                // A missing grant type is recorded as an empty string and falls through to
                // refusal.
                var grant = form.GetValueOrDefault("grant_type", "");
                _grants.Add(grant);
                // The code is not consumed: any request with the matching code and a non-empty
                // verifier is granted. A refresh token is accepted only while it is in the issued
                // set.
                var redeemable = grant switch
                {
                    "authorization_code" => form.GetValueOrDefault("code") == Code &&
                                            form.GetValueOrDefault("code_verifier")?.Length > 0,
                    "refresh_token" => form.GetValueOrDefault("refresh_token") is { } refresh &&
                                       _refreshTokens.Contains(refresh),
                    _ => false
                };
                return redeemable
                    ? Grant()
                    : Json(HttpStatusCode.BadRequest, new { error = "invalid_grant" });
            }

            // Every revocation request is counted, even one naming a token that was never issued
            // or is already gone; removing the token makes later refresh grants with it fail with
            // invalid_grant.
            if (request.Method == HttpMethod.Post && address == Issuer + "connect/revoke")
            {
                _revocations++;
                _refreshTokens.Remove(form.GetValueOrDefault("token", ""));
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
        }

        // Any other method or address gets 404, outside the lock.
        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private HttpResponseMessage Grant()
    {
        // The counter makes each grant distinct: the third grant carries "n":3 and the refresh
        // token "refresh-3".
        var n = ++_issued;
        // Fifteen minutes from now, which matches the 900 seconds given in expires_in.
        var expires = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds();
        // The subject is read at issue time, so changing Subject affects only tokens issued
        // afterwards.
        var token = Token($$"""{"iss":"{{Issuer}}","sub":"{{Subject}}","exp":{{expires}},"n":{{n}}}""");
        var refresh = $"refresh-{n}";
        _accessTokens.Add(token);
        _refreshTokens.Add(refresh);

        return Json(HttpStatusCode.OK, new Dictionary<string, object>
        {
            ["access_token"] = token,
            ["token_type"] = "Bearer",
            ["expires_in"] = 900,
            ["refresh_token"] = refresh,
            ["id_token"] = Token($$"""{"iss":"{{Issuer}}","sub":"{{Subject}}","preferred_username":"{{UserName}}"}"""),
            ["scope"] = "openid profile offline_access core-api"
        });
    }

    /// <summary>Nobody checks a signature against anything here, so none is made.</summary>
    private static string Token(string payload) =>
        Base64Url.EncodeToString("{\"alg\":\"none\"}"u8) + '.' +
        Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload)) + ".unsigned";

    /// <summary>
    /// Serialises any body, anonymous object or dictionary, as a UTF-8 JSON response with the given
    /// status.
    /// </summary>
    private static HttpResponseMessage Json<T>(HttpStatusCode status, T body) => new(status)
    {
        Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
    };

    private static Dictionary<string, string> ParseForm(string text)
    {
        var form = new Dictionary<string, string>(StringComparer.Ordinal);
        // Plus signs become spaces before percent-decoding, so "a=b+c&d" gives a = "b c" and d =
        // "", and an encoded plus stays a plus. A repeated key keeps its last value.
        foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = pair.IndexOf('=');
            var key = Uri.UnescapeDataString((at < 0 ? pair : pair[..at]).Replace('+', ' '));
            form[key] = at < 0 ? "" : Uri.UnescapeDataString(pair[(at + 1)..].Replace('+', ' '));
        }
        return form;
    }
}

/// <summary>
/// The browser, put in its place: it keeps the pages it is handed, and when it signs in
/// it plays the user on the other side - reads what was asked for out of the page and
/// sends the user back to the callback it carries, with the code of the checks.
/// </summary>
internal sealed class StandInBrowser : IBrowserLauncher
{
    private readonly List<Uri> _opened = new();

    public Uri[] Opened { get { lock (_opened) return _opened.ToArray(); } }

    public bool SignsIn { get; set; } = true;

    /// <summary>The answer to the callback the sign-in was sent back to.</summary>
    public HttpStatusCode? Answer { get; private set; }

    public Task OpenAsync(Uri address, CancellationToken cancellationToken)
    {
        // The list itself is used as the lock for both adding and reading addresses.
        lock (_opened) _opened.Add(address);
        if (SignsIn)
        {
            // A missing redirect_uri or state key throws here, before anything is sent.
            var query = Query(address);
            // The redirect address is used as given, while the state and the issuer are escaped as
            // query values.
            var back = $"{query["redirect_uri"]}?code={StandInIdentityService.Code}" +
                       $"&state={Uri.EscapeDataString(query["state"])}" +
                       $"&iss={Uri.EscapeDataString(StandInIdentityService.Issuer)}";
            // The callback runs in the background and OpenAsync returns at once, so Answer stays
            // null until that request completes.
            _ = Task.Run(async () =>
            {
                using var http = new HttpClient();
                using var answer = await http.GetAsync(new Uri(back)).ConfigureAwait(false);
                Answer = answer.StatusCode;
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Splits each pair only at its first '=', so values that contain '=' survive; a key that
    /// appears twice makes ToDictionary throw.
    /// </summary>
    public static Dictionary<string, string> Query(Uri address) =>
        address.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => Uri.UnescapeDataString(pair[0]),
                pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "", StringComparer.Ordinal);
}
