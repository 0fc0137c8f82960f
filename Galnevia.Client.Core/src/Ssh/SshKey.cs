/*
 * Declares the error type the SSH key bank raises and the SshKey record that describes one stored
 * key, with its public half, fingerprint, file paths and whether those files are still on disk.
 * SshKey derives two views from its PublicKey: the authorized_keys line through
 * SshKeyBank.LineFor, and the parsed identity, which falls back to the stored text when PublicKey
 * does not parse.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Ssh;

/// <summary>
/// A key-bank operation that could not be completed: what was being done and what
/// the operating system said about it.
/// </summary>
public sealed class SshKeyBankException : Exception
{
    /// <summary>Reports a key-bank operation that could not be completed.</summary>
    /// <param name="message">What the bank was doing when the operation failed.</param>
    /// <param name="detail">The operating system's own words, or <c>null</c> when there are none.</param>
    /// <param name="innerException">The failure that stopped the operation.</param>
    public SshKeyBankException(string message, string? detail = null, Exception? innerException = null)
        : base(message, innerException)
    {
        // Detail is kept apart from Message so a caller can show what was being done and the
        // operating system's own words separately, and can omit the latter when it is null.
        Detail = detail;
    }

    /// <summary>What the operating system said, or <c>null</c> when the failure has nothing further to add.</summary>
    public string? Detail { get; }
}

/// <summary>One key in the bank. <see cref="Line"/> is what goes in an <c>authorized_keys</c> file.</summary>
/// <param name="Id">The key's id.</param>
/// <param name="Name">The person or purpose the key is kept under.</param>
/// <param name="Created">When the key was made.</param>
/// <param name="PublicKey">The key's public half, in OpenSSH <c>authorized_keys</c> form.</param>
/// <param name="Algorithm">The key's algorithm.</param>
/// <param name="Fingerprint">The key's fingerprint.</param>
/// <param name="PrivateKeyPath">The private key file on disk.</param>
/// <param name="PublicKeyPath">The public key file on disk.</param>
/// <param name="IsLost">True when the key files are gone from disk while the bank still records the key.</param>
public sealed record SshKey(
    string Id,
    string Name,
    DateTimeOffset Created,
    string PublicKey,
    string Algorithm,
    string Fingerprint,
    string PrivateKeyPath,
    string PublicKeyPath,
    bool IsLost)
{
    /// <summary>The key as one <c>authorized_keys</c> line, carrying its name.</summary>
    public string Line => SshKeyBank.LineFor(Name, PublicKey);

    /// <summary>The identity parsed from <see cref="PublicKey"/>, or <see cref="PublicKey"/>
    /// itself when it is not a public key line.</summary>
    public string Identity => SshPublicKeyLine.TryParse(PublicKey, out var line) ? line.Identity : PublicKey;
}
