namespace Galnevia.Protocol.Rest;

/// <summary>The client reads the value of <c>mode</c> in <c>GET /api/auth/config</c> to determine the login 
/// experience to display.</summary>
public static class AuthModes
{
    /// <summary>An account and password configured on this service.</summary>
    public const string Local = "local";

    /// <summary>Uses OpenID Connect to log in.</summary>
    public const string Oidc = "oidc";
}
