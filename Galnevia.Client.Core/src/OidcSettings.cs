/*
 * Turns the server's published sign-in configuration into checked settings for an OpenID Connect
 * sign-in, and carries the result and options of one attempt. FromServerConfig accepts only the
 * "oidc" mode, turns missing fields into empty values, and then runs Validate. Validate therefore
 * rejects anything the server left out, rather than falling back to the defaults.
 */
using System.Collections.Immutable;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Core;

/// <summary>
/// What a client needs to find the server's identity service: its address, the identifier this
/// application is known by there, what it asks for, and where the sign-in comes back.
/// </summary>
public sealed record OidcSettings
{
    /// <summary>What an application along these lines asks for when the configuration does not say otherwise.</summary>
    public static readonly IReadOnlyList<string> DefaultScopes = ["openid", "profile", "offline_access", "core-api"];

    /// <summary>The loopback ports tried for the sign-in callback when nothing else is configured.</summary>
    public static readonly IReadOnlyList<int> DefaultRedirectPorts = [53682, 53683, 53684];

    /// <summary>The address of the identity service.</summary>
    public required string Issuer { get; init; }

    /// <summary>The identifier this application is known by at the identity service.</summary>
    public string ClientId { get; init; } = "galnevia";

    /// <summary>What the application asks for.</summary>
    public IReadOnlyList<string> Scopes { get; init; } = DefaultScopes;

    /// <summary>The loopback ports the sign-in may come back on.</summary>
    public IReadOnlyList<int> RedirectPorts { get; init; } = DefaultRedirectPorts;

    /// <summary>Builds the settings from the server's published configuration.</summary>
    /// <exception cref="InvalidOperationException">
    /// The server signs people in at an identity service this library does not speak.
    /// </exception>
    public static OidcSettings FromServerConfig(AuthConfigResponse config)
    {
        // A null config fails here, before its Mode is read for the message below.
        ArgumentNullException.ThrowIfNull(config);

        // Ordinal comparison is case-sensitive, so a mode of "OIDC" is refused just like any other
        // mode.
        if (!string.Equals(config.Mode, "oidc", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"The server signs people in with mode '{config.Mode}', not at an identity service.");
        }

        // Null fields become empty rather than taking the property defaults, so a server that
        // omits its scopes fails validation instead of silently asking for DefaultScopes.
        var settings = new OidcSettings
        {
            Issuer = config.Issuer ?? string.Empty,
            ClientId = config.ClientId ?? string.Empty,
            Scopes = config.Scopes ?? [],
            RedirectPorts = config.RedirectPorts ?? [],
        };
        // The settings are checked before they are returned, so callers of FromServerConfig never
        // hold an unchecked instance.
        settings.Validate();
        return settings;
    }

    /// <summary>
    /// Throws ArgumentException naming the first bad property, checked in declaration order.
    /// Settings built directly with an object initializer are checked only when this is called.
    /// </summary>
    internal void Validate()
    {
        // An empty or relative issuer fails TryCreate. A plain-http issuer passes only on a
        // loopback host, and any "?" or "#" part is refused.
        if (!Uri.TryCreate(Issuer, UriKind.Absolute, out var issuer) || !IsUsableAddress(issuer)
            || issuer.Query.Length > 0 || issuer.Fragment.Length > 0)
        {
            throw new ArgumentException(
                "The issuer must be an absolute https address (http only on loopback) without a query or a fragment.",
                nameof(Issuer));
        }

        if (string.IsNullOrWhiteSpace(ClientId))
        {
            throw new ArgumentException("The client id is empty.", nameof(ClientId));
        }

        // OpenID Connect sends scopes as one space-separated value, so a scope containing
        // whitespace would split into several.
        if (Scopes is not { Count: > 0 } || Scopes.Any(scope => string.IsNullOrEmpty(scope) || scope.Any(char.IsWhiteSpace)))
        {
            throw new ArgumentException("The scopes must be a list of names without blanks.", nameof(Scopes));
        }

        // Distinct catches repeats: [53682, 53682] gives a distinct count of 1 against a count of
        // 2 and is rejected, and port 0 falls outside the range.
        if (RedirectPorts is not { Count: > 0 } || RedirectPorts.Any(port => port is < 1 or > 65535)
            || RedirectPorts.Distinct().Count() != RedirectPorts.Count)
        {
            throw new ArgumentException(
                "The redirect ports must be distinct numbers from 1 to 65535.",
                nameof(RedirectPorts));
        }
    }

    /// <summary>True for an absolute address a person's browser may be sent to at all.</summary>
    internal static bool IsUsableAddress(Uri address)
    {
        return address.IsAbsoluteUri
               && (address.Scheme == Uri.UriSchemeHttps
                   || (address.Scheme == Uri.UriSchemeHttp && address.IsLoopback));
    }
}

/// <summary>What a completed sign-in produced, or why it did not.</summary>
public sealed record SignInResult(
    SignInOutcome Outcome,
    OidcTokens? Tokens,
    string Message,
    string? Error = null,
    SignInFailure Failure = SignInFailure.None)
{
    /// <summary>True when tokens were obtained.</summary>
    public bool Succeeded => Outcome == SignInOutcome.Succeeded;
}

/// <summary>Knobs for one sign-in attempt. The defaults suit an interactive client.</summary>
public sealed record OidcSignInOptions
{
    /// <summary>How long to keep waiting for the sign-in to complete.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>The helper's paste of a finished callback address, when one was set up.</summary>
    public ICallbackPaste? Paste { get; init; }
}
