/*
 * Turns a server address and an access token into a fixed-length account key, and reads single
 * string claims from the token. Claim splits the token at dots, Base64Url-decodes the middle
 * segment and looks up a non-empty string property; KeyOf uses it for sub and iss.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galnevia.Client.Settings;

/// <summary>
/// The stable key of a vault line, read of the claims of an access token:
/// the authority of the server, the issuer and the subject of the token.
/// </summary>
/// <remarks>
/// An absent claim, or not of this token, is no key.
/// </remarks>
internal static class VaultAccount
{
    /// <summary>The key of <paramref name="server"/> and the claims of
    /// <paramref name="accessToken"/>, or <see langword="null"/> when the
    /// token shows no <c>sub</c> claim.</summary>
    public static string? KeyOf(Uri server, string accessToken)
    {
        ArgumentNullException.ThrowIfNull(server);
        var subject = Claim(accessToken, "sub");
        if (subject is null)
        {
            return null;
        }

        var environment = server.GetLeftPart(UriPartial.Authority).ToLowerInvariant()
            + '\n' + (Claim(accessToken, "iss") ?? string.Empty) + '\n' + subject;
        // The SHA-256 digest gives 64 lowercase hex characters whatever the input lengths.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(environment))).ToLowerInvariant();
    }

    /// <summary>The claim of <paramref name="name"/> of <paramref
    /// name="token"/>, or <see langword="null"/> when the token is not one, or names none, or none
    /// of this name.</summary>
    public static string? Claim(string? token, string name)
    {
        var segments = token?.Split('.');
        // Exactly three segments are required, so "a.b", "a.b.c.d" and a null token all give null.
        if (segments is not [_, { } payload, _])
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(Base64Url.DecodeFromChars(
                payload.AsSpan()));
            // Only string claims count: a numeric or empty sub gives null.
            return document.RootElement is { ValueKind: JsonValueKind.Object } defined
                && defined.TryGetProperty(name, out var claim)
                && claim.ValueKind == JsonValueKind.String
                && claim.GetString() is { Length: > 0 } value
                ? value
                : null;
        }
        catch (Exception error) when (error is FormatException or JsonException
            or ArgumentException)
        {
            // Undecodable Base64Url or invalid JSON in the payload means no claim rather than an
            // exception.
            return null;
        }
    }
}
