/*
 * Tells whether two service addresses name the same identity service, so a token issuer can be
 * matched against this client's own despite case or trailing-slash differences.
 */
namespace Galnevia.Client.Settings;

/// <summary>The client's identity service: the address its tokens are issued by.</summary>
internal static class OurIdentityService
{
    /// <summary>
    /// Passed to Same, an address that differs only in host case, a trailing slash or its query
    /// still counts as this issuer.
    /// </summary>
    public const string Issuer = "https://id.identity-provider.example/";

    /// <summary>Names another issuer for the windows, e.g. an identity service on this machine, in place of <see cref="Issuer"/>.</summary>
    public const string IssuerVariable = "GALNEVIA_IDENTITY_ISSUER";

    /// <summary>Whether two service addresses name the same service: scheme, host and port compared
    /// case-insensitively, the path compared ordinally with trailing slashes ignored; the query is ignored.</summary>
    public static bool Same(string one, string other) =>
        Uri.TryCreate(one, UriKind.Absolute, out var a) && Uri.TryCreate(other, UriKind.Absolute, out var b) &&
        Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0 &&
        string.Equals(a.AbsolutePath.TrimEnd('/'), b.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal);
}
