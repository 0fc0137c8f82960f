/*
 * Answers a client's HTTP calls in-process as a small OpenID identity service, so tests can sign
 * in, refresh and sign out without a network. Each request body is parsed as a form, and then the
 * request is handled under one lock. Discovery returns the three endpoint addresses and revocation
 * is only counted. The token endpoint checks an authorization code against its PKCE challenge, or
 * consumes a refresh token it issued, and then issues a fresh set of tokens. Tests set Challenge
 * and RefreshAnswer before the client calls, and read TokenRequests and Revocations afterwards.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galnevia.Tests.ClientCore;

/// <summary>
/// An identity service on a handler: discovery, the token endpoint (code with PKCE, refresh tokens
/// it issued) and revocation. <see cref="RefreshAnswer"/> can turn the refresh grant into a refusal.
/// </summary>
sealed class StandInIdentity : HttpMessageHandler
{
    public const string Issuer = "https://id.test/";
    public const string Code = "the-code";

    readonly object _gate = new();
    /// <summary>
    /// Refresh tokens that are still accepted. A token is removed when it is used, so each one
    /// works once.
    /// </summary>
    readonly HashSet<string> _refresh = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts the token sets issued. Its value numbers the access token and names the next refresh
    /// token: refresh-1, refresh-2 and so on.
    /// </summary>
    int _issued;

    /// <summary>The challenge the authorization request carried, checked against the verifier.</summary>
    public string? Challenge { get; set; }
    public HttpStatusCode RefreshAnswer { get; set; } = HttpStatusCode.OK;
    public List<Dictionary<string, string>> TokenRequests { get; } = [];
    public int Revocations { get; private set; }

    /// <summary>
    /// Builds an unsigned token of three base64url-joined parts: a header that names no algorithm,
    /// the payload, and a placeholder signature. This is enough for a client that only reads
    /// claims.
    /// </summary>
    public static string Jwt(string payload) =>
        Base64Url.EncodeToString("{\"alg\":\"none\"}"u8) + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload)) + ".x";

    /// <summary>Records a refresh token as issued, for tokens a test signs in with directly.</summary>
    public void Issue(string refreshToken) { lock (_gate) _refresh.Add(refreshToken); }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var address = request.RequestUri!.AbsoluteUri;
        // The body is read before the lock is taken, because a lock statement cannot contain an
        // await. Each pair is split at its first '=' only, so an '=' inside a value survives.
        var form = request.Content is null ? [] : (await request.Content.ReadAsStringAsync(cancellationToken))
            .Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p[1]));
        lock (_gate)
        {
            if (address == Issuer + ".well-known/openid-configuration")
                return Json(HttpStatusCode.OK, new
                {
                    issuer = Issuer,
                    authorization_endpoint = Issuer + "authorize",
                    token_endpoint = Issuer + "token",
                    revocation_endpoint = Issuer + "revoke",
                });
            if (address == Issuer + "revoke")
            {
                // Revocation is only counted; the refresh tokens already issued stay valid.
                Revocations++;
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            if (address != Issuer + "token")
                return new HttpResponseMessage(HttpStatusCode.NotFound);

            // Every token request is recorded before any check, so refused requests are recorded
            // too.
            TokenRequests.Add(form);
            var grant = form.GetValueOrDefault("grant_type");
            // A forced refusal returns before the token is looked up, so the refresh token that
            // was presented stays usable afterwards.
            if (grant == "refresh_token" && RefreshAnswer != HttpStatusCode.OK)
                return RefreshAnswer == HttpStatusCode.BadRequest
                    ? Json(HttpStatusCode.BadRequest, new { error = "invalid_grant" })
                    : new HttpResponseMessage(RefreshAnswer);
            var good = grant switch
            {
                "authorization_code" => form.GetValueOrDefault("code") == Code && Challenge is not null
                    && Challenge == Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"]))),
                "refresh_token" => _refresh.Remove(form.GetValueOrDefault("refresh_token") ?? ""),
                _ => false,
            };
            if (!good)
                return Json(HttpStatusCode.BadRequest, new { error = "invalid_grant" });
            var n = ++_issued;
            // The new refresh token replaces the consumed one, so a test that reuses the old token
            // gets invalid_grant.
            _refresh.Add($"refresh-{n}");
            return Json(HttpStatusCode.OK, new Dictionary<string, object>
            {
                ["access_token"] = Jwt($"{{\"sub\":\"s\",\"n\":{n}}}"),
                ["token_type"] = "Bearer",
                ["expires_in"] = 900,
                ["refresh_token"] = $"refresh-{n}",
                ["id_token"] = Jwt("{\"sub\":\"s\",\"preferred_username\":\"alice\"}"),
            });
        }
    }

    static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status)
    {
        Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
    };
}
