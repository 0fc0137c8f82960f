/*
 * Typed vault payloads for SSH keys and Windows logins; each ToString override prints every field
 * except the secret.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>
/// Typed shapes of the per-<c>Kind</c> payloads the vault carries
/// (<see cref="VaultItem.Data"/>; <c>docs/data-model.md</c> §2 item 3, §3.1, §3.2).
/// </summary>
public sealed record VaultSshKey(string Name, DateTimeOffset Created, string PublicKey, string PrivateKey)
{
    /// <summary>
    /// PrivateKey is left out; Created prints in round-trip O format.
    /// </summary>
    public override string ToString() =>
        $"{nameof(VaultSshKey)} {{ Name = {Name}, Created = {Created:O}, PublicKey = {PublicKey} }}";
}

public sealed record VaultWindowsLogin(string User, string Password, string Description, DateTimeOffset Kept)
{
    /// <summary>
    /// Password is left out; Kept prints in O format.
    /// </summary>
    public override string ToString() =>
        $"{nameof(VaultWindowsLogin)} {{ User = {User}, Description = {Description}, Kept = {Kept:O} }}";
}
