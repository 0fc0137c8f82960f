/*
 * Builds vault item ids by prefixing a kind tag to a key, login or device id, and checks whether
 * an id fits the relay's length and character limits.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>
/// Vault item naming convention, one place so the website, the daemon, and the
/// relay's ACL all agree: <c>ssh-&lt;keyid&gt;</c>, <c>login-&lt;loginid&gt;</c>,
/// and <c>pc-&lt;deviceid&gt;</c>. The scanner reads these ids to discover what a
/// farm-shared device holds.
/// </summary>
public static class VaultIds
{
    /// <summary>Maximum encrypted id length, the relay's input ceiling.</summary>
    public const int MaxLength = 96;

    /// <summary>
    /// The builders only concatenate and never validate, so check the result with IsValid; for
    /// example, a 93-character keyId gives a 97-character id, which is over MaxLength 96.
    /// </summary>
    public static string SshKey(string keyId) => "ssh-" + keyId;
    public static string Login(string loginId) => "login-" + loginId;
    public static string Pc(string deviceId) => "pc-" + deviceId;

    /// <summary>A relay-acceptable encrypted id: short, ASCII letters, digits, '-', '.', and '_'.</summary>
    public static bool IsValid(string id) =>
        !string.IsNullOrEmpty(id) &&
        id.Length <= MaxLength &&
        id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
}
