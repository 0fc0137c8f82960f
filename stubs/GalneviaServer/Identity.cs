/*
 * Part of the stand-in for the Galnevia server, which cannot be had: in the OIDC mode, the
 * identity service that Galnevia.Client.Core's IdentityServiceClient and OidcAuthentication call, served by the
 * stand-in itself at its own address. The discovery document names the pages; the authorization
 * page is a plain form for an account name and password that sends the browser back to the
 * loopback redirect with a one-time code; the token endpoint redeems that code (its PKCE verifier
 * checked against the S256 challenge) and refresh tokens for tokens the stand-in's routes accept.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace GalneviaServer;

internal static class Identity
{
    private const string Authorize = "/authorize";
    private const string Token = "/token";
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(2);

    /// <summary>An authorization code given and not yet redeemed.</summary>
    private sealed record Grant(string Account, string RedirectUri, string Challenge, string Scope, DateTimeOffset Until);

    public static void Map(WebApplication app, Accounts accounts)
    {
        var grants = new ConcurrentDictionary<string, Grant>(StringComparer.Ordinal);

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => new Dictionary<string, object>
        {
            ["issuer"] = Api.Issuer(request),
            ["authorization_endpoint"] = Api.Issuer(request) + Authorize,
            ["token_endpoint"] = Api.Issuer(request) + Token,
            ["response_types_supported"] = new[] { "code" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
        });

        app.MapGet(Authorize, (HttpRequest request) => Form(request.Query, null));

        app.MapPost(Authorize, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (Problem(form) is { } problem)
                return Results.BadRequest(problem);
            if (!accounts.Check(form["name"], form["password"]))
                return Form(form, "The account name or the password is wrong.");
            var code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
            grants[code] = new Grant(form["name"].ToString(), form["redirect_uri"].ToString(), form["code_challenge"].ToString(), form["scope"].ToString(),
                DateTimeOffset.UtcNow + CodeLifetime);
            var back = $"{form["redirect_uri"]}{(form["redirect_uri"].ToString().Contains('?') ? '&' : '?')}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(form["state"].ToString())}";
            return Results.Redirect(back);
        });

        app.MapPost(Token, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != Api.ClientId)
                return Error("invalid_client", "This identity service knows no such client.");
            string? account;
            string scope;
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (!grants.TryRemove(form["code"].ToString(), out var grant) || grant.Until < DateTimeOffset.UtcNow
                        || grant.RedirectUri != form["redirect_uri"])
                        return Error("invalid_grant", "The code is spent, out of date or was given for another redirect.");
                    var verifier = form["code_verifier"].ToString();
                    if (Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.Challenge)
                        return Error("invalid_grant", "The code verifier does not match the challenge.");
                    (account, scope) = (grant.Account, grant.Scope);
                    break;
                case "refresh_token":
                    account = accounts.Read(form["refresh_token"], Accounts.Refresh);
                    if (account is null)
                        return Error("invalid_grant", "The refresh token is out of date or not this service's.");
                    scope = "openid profile offline_access";
                    break;
                default:
                    return Error("unsupported_grant_type", "Only codes and refresh tokens are redeemed here.");
            }

            var issuer = Api.Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = accounts.Issue(account, Accounts.Access, issuer),
                ["token_type"] = "Bearer",
                ["expires_in"] = (long)Accounts.AccessLifetime.TotalSeconds,
                ["refresh_token"] = accounts.Issue(account, Accounts.Refresh, issuer),
                ["id_token"] = accounts.Issue(account, Accounts.Id, issuer),
                ["scope"] = scope,
            });
        });
    }

    /// <summary>What is wrong with an authorization request, or null: a code flow of this client with an S256 challenge, coming back to a loopback address.</summary>
    private static string? Problem(IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> fields)
    {
        var field = fields.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        return field.GetValueOrDefault("response_type") != "code" ? "Only the code flow is served."
            : field.GetValueOrDefault("client_id") != Api.ClientId ? "This identity service knows no such client."
            : !Uri.TryCreate(field.GetValueOrDefault("redirect_uri"), UriKind.Absolute, out var back) || back.Scheme != Uri.UriSchemeHttp || !back.IsLoopback
                ? "The redirect must be an http address on this machine's loopback."
            : field.GetValueOrDefault("code_challenge_method") != "S256" || string.IsNullOrEmpty(field.GetValueOrDefault("code_challenge"))
                ? "A PKCE challenge (S256) is required."
            : null;
    }

    /// <summary>The sign-in page: the request's fields carried along hidden, and the account name and password asked for.</summary>
    private static IResult Form(IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> fields, string? error)
    {
        var carried = fields.Where(pair => pair.Key is not ("name" or "password")).ToArray();
        if (Problem(carried) is { } problem)
            return Results.BadRequest(problem);
        var page = new StringBuilder("<!doctype html><title>Sign in to Galnevia</title><h1>Sign in</h1>");
        if (error is not null)
            page.Append("<p style=\"color:red\">").Append(WebUtility.HtmlEncode(error)).Append("</p>");
        page.Append("<form method=\"post\" action=\"").Append(Authorize).Append("\">");
        foreach (var (name, value) in carried)
            page.Append($"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(name)}\" value=\"{WebUtility.HtmlEncode(value.ToString())}\">");
        page.Append("<p><label>Account <input name=\"name\" autofocus></label></p>")
            .Append("<p><label>Password <input name=\"password\" type=\"password\"></label></p>")
            .Append("<p><button type=\"submit\">Sign in</button></p></form>");
        return Results.Content(page.ToString(), "text/html; charset=utf-8");
    }

    private static IResult Error(string error, string description) =>
        Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description }, statusCode: StatusCodes.Status400BadRequest);
}
