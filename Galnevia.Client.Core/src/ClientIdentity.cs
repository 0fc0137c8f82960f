/*
 * Defines the exceptions raised by signaling and by sessions, and ClientIdentity. ClientIdentity
 * resolves a folder, creates it, loads the long-term signing key from that folder or creates one
 * there, and opens the pinned-host store kept beside the key. The identity owns the key and
 * releases it when disposed.
 */
using Galnevia.Crypto;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

// A failure on the client signaling channel
public sealed class ClientSignalingException : Exception
{
    /// <summary>
    /// refused defaults to false, so a transport failure needs only the message.
    /// </summary>
    public ClientSignalingException(string message, bool refused = false, Exception? innerException = null)
        : base(message, innerException) => Refused = refused;

    // The signaling request was answered with a refusal rather than a transport
    // failure
    public bool Refused { get; }

    // Why a notice was refused for being too old, with both numbers
    //
    // Carried on the exception rather than left in the message so the caller
    // gets the same answer whichever part of the flow raised it.
    public UpdateRequirement? UpdateRequired { get; init; }
}

// What a notice was refused for, with both numbers for the reader
//
// The lowest version accepted and the latest one available, as the server
// sent them.
public sealed record UpdateRequirement(string Minimum, string Latest);

// Thrown when a session negotiation completes but ends in Refused.
public sealed class SessionRefusedException : Exception
{
    /// <summary>
    /// The bare reason is kept separately from the prefixed message, so callers can read it without
    /// parsing the text.
    /// </summary>
    public SessionRefusedException(string reason) : base("The session was refused: " + reason)
        => Reason = reason;

    public string Reason { get; }
}

// The single exception type the UI layer catches for every way a remote
// session can end badly. The error kind classifies it so the interface can
// react without knowing the wire protocol.
public sealed class RemoteSessionException : Exception
{
    /// <summary>
    /// Error is required, so every failure reaching the interface has been classified.
    /// </summary>
    public RemoteSessionException(RemoteSessionError error, string message, Exception? innerException = null)
        : base(message, innerException) => Error = error;

    public RemoteSessionError Error { get; }

    // How the session ended, when that is what classified it; null otherwise
    public EndReason? Reason { get; init; }
}

// Loads and saves the client's signaling key, which is its long-term identity
// and so is never generated per session.
public sealed class ClientIdentity : IDisposable
{
    // The signing key's filename, inside the client's own folder
    public const string KeyFileName = "client.key";

    /// <summary>
    /// The pinned-host list's filename, kept in the same folder as the key.
    /// </summary>
    public const string PinFileName = "pinned-hosts.json";

    private ClientIdentity(string directory, IdentityKey key)
    {
        Directory = directory;
        Key = key;
        // The store is given a path only, so opening an identity touches just the key file here.
        PinnedHosts = new PinnedHostStore(Path.Combine(directory, PinFileName));
    }

    // The client's own state folder
    public static string DefaultDirectory => ClientPaths.StateDirectory;

    // An identity is stored in a folder, so it can also be kept elsewhere
    // rather than in the client's own.
    public string Directory { get; }
    public IdentityKey Key { get; }
    public IdentityPublicKey PublicKey => Key.PublicKey;

    // Hosts whose key has been accepted, kept in the same folder as the key
    public PinnedHostStore PinnedHosts { get; }

    // Opens the identity in the given folder, or the default one, creating the
    // key when there is none yet.
    public static ClientIdentity Open(string? directory = null)
    {
        // A null or empty argument falls back to the per-user state folder, and a relative path is
        // resolved against the current directory.
        directory = Path.GetFullPath(string.IsNullOrEmpty(directory) ? DefaultDirectory : directory);

        // The folder must exist before the key can be written into it, and on Unix it is created
        // for the owner only.
        ClientPaths.CreateDirectory(directory);

        return new ClientIdentity(directory, IdentityKeyFile.LoadOrCreate(Path.Combine(directory, KeyFileName)));
    }

    /// <summary>
    /// Only the key is released here.
    /// </summary>
    public void Dispose() => Key.Dispose();
}
