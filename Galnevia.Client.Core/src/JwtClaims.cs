/*
 * Reads the few claims the client shows or plans with from a JSON Web Token's payload: the
 * expiry, the subject and the names. The signature is not checked: these values only inform the
 * client about tokens it received from the identity service itself, and every service checks the
 * token on its own. A token that is not a readable JWT gives no claims.
 */
using System.Text;
using System.Text.Json;

namespace Galnevia.Client.Core;

internal static class JwtClaims
{
    /// <summary>The <c>exp</c> claim, or null.</summary>
    public static DateTimeOffset? ReadExpiry(string? token)
    {
        using var payload = Payload(token);
        if (payload is null
            || !payload.RootElement.TryGetProperty("exp", out var exp)
            || exp.ValueKind != JsonValueKind.Number
            || !exp.TryGetInt64(out var seconds)
            || seconds is < 0 or > 253_402_300_799)
        {
            return null;
        }
        return DateTimeOffset.FromUnixTimeSeconds(seconds);
    }

    /// <summary>The name to show: <c>preferred_username</c>, else <c>name</c>, else <c>email</c>.</summary>
    public static string? UserName(string? token)
    {
        using var payload = Payload(token);
        return payload is null ? null
            : Text(payload, "preferred_username") ?? Text(payload, "name") ?? Text(payload, "email");
    }

    /// <summary>A string claim, or null when absent, empty or not a string.</summary>
    public static string? Claim(string? token, string name)
    {
        using var payload = Payload(token);
        return payload is null ? null : Text(payload, name);
    }

    private static string? Text(JsonDocument payload, string name) =>
        payload.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 } text ? text : null;

    /// <summary>The decoded payload (second part) as JSON, or null.</summary>
    private static JsonDocument? Payload(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return null;
        var parts = token.Split('.');
        if (parts.Length != 3 || parts[1].Length == 0)
            return null;
        try
        {
            var base64 = parts[1].Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                return document;
            document.Dispose();
            return null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
