/*
 * Who is signed in, as the identity service's tokens say: the subject, the name to show and the
 * e-mail address. The identity token's claims win over the access token's.
 */
namespace Galnevia.Client.Core;

/// <summary>The signed-in account; any part the tokens do not carry is null.</summary>
public sealed record SignedInAccount(string? Subject, string? UserName, string? Email)
{
    /// <summary>Reads the account from a sign-in's identity token, falling back to its access token.</summary>
    internal static SignedInAccount Of(OidcTokens tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        return new SignedInAccount(
            JwtClaims.Claim(tokens.IdToken, "sub") ?? JwtClaims.Claim(tokens.AccessToken, "sub"),
            JwtClaims.UserName(tokens.IdToken) ?? JwtClaims.UserName(tokens.AccessToken),
            JwtClaims.Claim(tokens.IdToken, "email") ?? JwtClaims.Claim(tokens.AccessToken, "email"));
    }
}
