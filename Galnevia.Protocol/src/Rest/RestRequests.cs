/*
 * Declares the account and login records, each overriding ToString so its printed form leaves out
 * the password, or, for the login response, the access token.
 */
namespace Galnevia.Protocol.Rest;

// Requests and responses that belong to the host's API: account management on the server.

public sealed record CreateAccountRequest(string Username, string? Password)
{
    // The password stays out of the printed form, and so out of any log.
    public override string ToString() => $"{nameof(CreateAccountRequest)} {{ Username = {Username} }}";
}

public sealed record LoginRequest(string Username, string? Password, string? ClientName)
{
    public override string ToString() =>
        $"{nameof(LoginRequest)} {{ Username = {Username}, ClientName = {ClientName} }}";
}

/// <summary>The access token authenticates every later request as Authorization: Bearer.</summary>
public sealed record LoginResponse(string AccessToken, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Only the expiry is printed, in round-trip "O" format; the token itself never appears.
    /// </summary>
    public override string ToString() => $"{nameof(LoginResponse)} {{ ExpiresAt = {ExpiresAt:O} }}";
}
