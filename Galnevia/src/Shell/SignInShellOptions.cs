/*
 * Carries the options for one shell run in a single object; only the state folder must be given,
 * and every other member may be left null. All members are init-only, so they cannot change once
 * the object is built.
 */
namespace Galnevia.Client.Shell {

using Galnevia.Client.Core;
using Galnevia.Client.Settings;

/// <summary>
///     The capabilities and settings the shell needs to run as a CLIENT.
/// </summary>
internal sealed class SignInShellOptions {

    /// <summary>
    /// Because this is required, the compiler rejects any object initializer that leaves it unset.
    /// </summary>
    public required string StateDirectory { get; init; }
    public string? ServerUrl { get; init; }
    public string? IdentityIssuer { get; init; }
    public ISignInBrowser? Browser { get; init; }
    public HttpMessageHandler? HttpHandler { get; init; }
    public TimeProvider? Clock { get; init; }
    public ISecretProtector? SecretProtector { get; init; }
    public OidcSignInOptions? SignIn { get; init; }
    public ILocalNetworkAccess? LocalNetwork { get; init; }
    public ClientSettings? Settings { get; init; }
    public ClientSettingsStore? Store { get; init; }
    public INetworkWatch? Network { get; init; }
    public Action<string>? Log { get; init; }
}

}
