/*
 * Turns a token grant into an immutable sign-in record and prints that record without its token
 * strings. From is called with the previous sign-in on renewal, so values a renewal grant leaves
 * out are carried forward.
 */
using System.Globalization;

namespace Galnevia.Client.Core;

/// <summary>
/// One OpenID Connect sign-in: the tokens the identity service issued, and everything needed to
/// keep them alive. Immutable: renewal produces a new instance.
/// </summary>
/// <param name="AccessToken">Bearer token sent to Galnevia services.</param>
/// <param name="AccessTokenExpiresAt">When <paramref name="AccessToken"/> stops being accepted.</param>
/// <param name="RefreshToken">Long-lived token used to renew the sign-in once the access token has run out; <see langword="null"/> when the identity service gave none (then only until <paramref name="AccessTokenExpiresAt"/>).</param>
/// <param name="IdToken">Identity token carrying the user's claims; may be <see langword="null"/>.</param>
/// <param name="Scope">Scopes granted for this sign-in; may be <see langword="null"/>.</param>
public sealed record OidcTokens(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string? RefreshToken,
    string? IdToken,
    string? Scope = null)
{
    /// <summary>Builds a sign-in from a token grant and the moment the request was sent.</summary>
    /// <remarks>
    /// The expiry comes from the grant's <c>expires_in</c>; a grant without one falls back to
    /// the access token's own <c>exp</c> claim, and to five minutes when even that is missing.
    /// </remarks>
    internal static OidcTokens From(TokenGrant grant, DateTimeOffset requestedAt, OidcTokens? previous = null)
    {
        // A grant with an expires_in of 3600 s requested at time T ends at T plus one hour,
        // reckoned from the send time; the exp claim and the five-minute fallback apply only
        // without expires_in.
        var expiresAt = grant.ExpiresIn is { } lifetime
            ? requestedAt + lifetime
            : JwtClaims.ReadExpiry(grant.AccessToken) ?? requestedAt + TimeSpan.FromMinutes(5);

        // A grant that omits the refresh token keeps the previous one, so a service that does not
        // rotate refresh tokens leaves the sign-in renewable.
        return new OidcTokens(
            grant.AccessToken,
            expiresAt,
            grant.RefreshToken ?? previous?.RefreshToken,
            grant.IdToken ?? previous?.IdToken,
            grant.Scope ?? previous?.Scope);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Shows only the expiry and whether a refresh token is held; the token strings never
        // appear in the text.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{nameof(OidcTokens)} {{ AccessTokenExpiresAt = {AccessTokenExpiresAt:O}, HasRefreshToken = {RefreshToken is not null} }}");
    }
}
