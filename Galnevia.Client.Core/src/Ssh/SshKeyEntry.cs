/*
 * Holds the records kept as JSON for ssh keys: one entry per made key, a binding that ties a key's
 * kid to an account on a pc, and a waiting item holding an account and a key line still to be
 * taken off it. SshKeyBank fills the entries, and SshPcRecords keeps the other two.
 */
using System.Text.Json.Serialization;

namespace Galnevia.Client.Core.Ssh;

/// <summary>
/// One key on the list the app keeps of the ssh keys it made. The private half is
/// in a file of its own named after the kid, so what is kept here is what the key
/// is called and the line that is handed to the server.
/// </summary>
public sealed class SshKeyEntry
{
    /// <summary>The kid, which is also the file name.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>What it is called.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Create sets it in UTC, cut to whole seconds.
    /// </summary>
    [JsonPropertyName("created")]
    public DateTimeOffset Created { get; set; }

    /// <summary>The public key line.</summary>
    [JsonPropertyName("publicKey")]
    public string PublicKey { get; set; } = string.Empty;
}

/// <summary>
/// One key on one account of one pc, so taking the key off the list can still
/// find the account it was on.
/// </summary>
public sealed class SshBinding
{
    /// <summary>
    /// SshPcRecords.Normalize drops a binding whose value here is not a kid, and matching ignores
    /// case.
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// SshPcRecords.Normalize keeps only names that pass IsAccount; matching ignores case.
    /// </summary>
    [JsonPropertyName("user")]
    public string User { get; set; } = string.Empty;
}

/// <summary>
/// One account that still has to have a key taken off it after the key itself
/// was deleted. The key is kept as its identity line, without a name.
/// </summary>
public sealed class SshPendingDetach
{
    /// <summary>
    /// Matched against other waiting items ignoring case, together with the key's identity.
    /// </summary>
    [JsonPropertyName("user")]
    public string User { get; set; } = string.Empty;

    /// <summary>The key that should not be in there any more.</summary>
    [JsonPropertyName("publicKey")]
    public string PublicKey { get; set; } = string.Empty;
}
