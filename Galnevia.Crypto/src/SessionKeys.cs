/*
 * Holds a session's two directional keys and the flags that let each key back at most one sealing
 * protector. The constructor checks and copies the keys, and the getters return views of the
 * pinned arrays from which PacketProtector builds its ciphers. TryClaimSealing records which
 * directions already seal, and Dispose zeroes both arrays.
 */
using System.Security.Cryptography;

namespace Galnevia.Crypto;

/// <summary>
/// The two session keys negotiated before any packet flows, one per direction, each
/// zeroized when disposed.
/// </summary>
/// <remarks>
/// Both keys live in pinned arrays, so the garbage collector never leaves copies of them behind
/// when it compacts the heap, and disposal zeroes the only copy.
///
/// Sharing one key between both directions would let a packet recorded on one direction decrypt
/// and authenticate on the other, and both directions would use the same nonces under it. Keys
/// that match are refused at construction.
/// </remarks>
public sealed class SessionKeys : IDisposable
{
    /// <summary>The size of each session key, in bytes: AES-256.</summary>
    public const int KeySize = 32;

    // Volatile so a dispose on one thread is seen by the key getters on another.
    private volatile bool _disposed;

    // Set once a protector seals with the direction's key: sealing twice under one key repeats
    // nonces, so each direction's key can be claimed for sealing only once.
    private int _clientToHostSealer;
    private int _hostToClientSealer;

    // Pinned, so the keys are never moved and copied by the garbage collector.
    private readonly byte[] _clientToHost = GC.AllocateArray<byte>(KeySize, pinned: true);
    private readonly byte[] _hostToClient = GC.AllocateArray<byte>(KeySize, pinned: true);

    public SessionKeys(ReadOnlySpan<byte> clientToHost, ReadOnlySpan<byte> hostToClient)
    {
        // Both keys must be exactly 32 bytes; any other length throws before anything is copied.
        if (clientToHost.Length != KeySize)
        {
            throw new ArgumentException($"A session key is {KeySize} bytes long.",
                                        nameof(clientToHost));
        }

        if (hostToClient.Length != KeySize)
        {
            throw new ArgumentException($"A session key is {KeySize} bytes long.",
                                        nameof(hostToClient));
        }

        // FixedTimeEquals takes the same time however many leading bytes match.
        if (CryptographicOperations.FixedTimeEquals(clientToHost, hostToClient))
        {
            throw new ArgumentException("The two directions must not share a key.", nameof(hostToClient));
        }

        clientToHost.CopyTo(_clientToHost);
        hostToClient.CopyTo(_hostToClient);
    }

    /// <summary>Key for client-to-host packets.</summary>
    public ReadOnlySpan<byte> ClientToHost
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The span views the array itself, so a span taken before Dispose reads zeros
            // afterwards.
            return _clientToHost;
        }
    }

    /// <summary>Key for host-to-client packets.</summary>
    public ReadOnlySpan<byte> HostToClient
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _hostToClient;
        }
    }

    /// <summary>Claims one direction's key for sealing; true only for the first claim.</summary>
    internal bool TryClaimSealing(bool clientToHost)
    {
        int free = 0;
        // Changes the chosen flag from 0 to 1 atomically and reports whether it was 0, so among
        // concurrent claims on one direction exactly one returns true; the flag is never reset,
        // not even by Dispose.
        return Interlocked.CompareExchange(ref clientToHost ? ref _clientToHostSealer
                                                            : ref _hostToClientSealer,
                                           1, free) == free;
    }

    /// <summary>Zeroizes the keys.</summary>
    public void Dispose()
    {
        // Set before zeroing, so a getter that reads the flag from here on throws; calling Dispose
        // again only zeroes again.
        _disposed = true;
        CryptographicOperations.ZeroMemory(_clientToHost);
        CryptographicOperations.ZeroMemory(_hostToClient);
    }
}
