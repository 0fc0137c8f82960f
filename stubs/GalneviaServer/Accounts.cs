/*
 * Part of the stand-in for the Galnevia server, which cannot be had: the accounts given on the
 * command line and the tokens issued to them. A token is a JSON Web Token signed ES256 with the
 * stand-in's own IdentityKey (Galnevia.Crypto) (kept in its data directory), so tokens outlive a restart. Its
 * claims are the ones the client reads (sub, preferred_username, exp) and a "use" that keeps an
 * access token, a refresh token and an identity token apart.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galnevia.Crypto;

namespace GalneviaServer;

internal sealed class Accounts(IReadOnlyDictionary<string, string> passwords, IdentityKey key)
{
    public const string Access = "access";
    public const string Refresh = "refresh";
    public const string Id = "id";

    /// <summary>How long an access token is good for.</summary>
    public static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1);

    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    private static readonly string Header = Base64Url.EncodeToString("""{"alg":"ES256","typ":"JWT"}"""u8);

    /// <summary>Whether the account exists and the password is its own.</summary>
    public bool Check(string? name, string? password) =>
        name is not null && password is not null && passwords.TryGetValue(name, out var kept)
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(kept), Encoding.UTF8.GetBytes(password));

    /// <summary>A token of <paramref name="use"/> for the account.</summary>
    public string Issue(string account, string use, string? issuer = null)
    {
        var lifetime = use == Refresh ? RefreshLifetime : AccessLifetime;
        var claims = new JsonObject
        {
            ["iss"] = issuer,
            ["sub"] = account,
            ["preferred_username"] = account,
            ["use"] = use,
            ["exp"] = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds(),
            ["jti"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
        };
        var signed = Header + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return signed + "." + Base64Url.EncodeToString(key.Sign(Encoding.ASCII.GetBytes(signed)));
    }

    /// <summary>The account a token of <paramref name="use"/> stands for, or null for one this server did not sign, out of date or of an account it no longer has.</summary>
    public string? Read(string? token, string use)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 } || !Base64Url.IsValid(parts[1]) || !Base64Url.IsValid(parts[2])
            || !key.Verify(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2])))
            return null;
        using var claims = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
        var root = claims.RootElement;
        return root.GetProperty("use").GetString() == use
            && root.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            && root.GetProperty("sub").GetString() is { } account && passwords.ContainsKey(account)
                ? account
                : null;
    }

    /// <summary>The account whose access token the request carries as its bearer, or null.</summary>
    public string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Read(header[7..].Trim(), Access) : null;
    }
}
