/*
 * Seals outgoing packets and opens incoming ones for one session, with a separate AES-GCM key
 * schedule for each direction. The factories build a protector from a SessionKeys pair and swap
 * which key seals and which opens by side. They then claim the sealing key, so no second protector
 * seals under it. Seal takes the next value of one shared counter under the seal gate, builds the
 * nonce from it and writes counter, ciphertext and tag. TryOpen rebuilds the nonce from the
 * packet's counter, asks that channel's ReplayFilter whether it is fresh, decrypts, and only then
 * records it.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Threading;

namespace Galnevia.Crypto;

/// <summary>
/// Protects the packets of one session: AES-256-GCM over a message, with a nonce built from a
/// packet counter, a per-channel replay filter, and the channel byte bound as additional data,
/// so that a recorded packet does not replay and a packet cannot be moved to another channel.
/// </summary>
/// <remarks>
/// <para>
/// A protected packet is the eight-byte little-endian packet counter, the AES-GCM ciphertext of
/// the same length as the plaintext, and the sixteen-byte authentication tag:
/// <see cref="Overhead"/> bytes in all. The counter is transmitted rather than derived so that
/// every packet says which nonce it was sealed with; the channel is not part of the packet, and
/// the receiver passes it in.
/// </para>
/// <para>
/// One counter numbers the packets of every channel, and every channel keeps its own replay
/// filter in the mode <see cref="DefaultChannelModes"/> or the caller's list gives it.
/// </para>
/// <para>
/// The session keys are per direction: one end seals with the client-to-host key and the other
/// opens with it. Claiming the keys records that this protector seals with one of them, at most
/// once, since sealing twice under one key repeats nonces.
/// </para>
/// </remarks>
public sealed class PacketProtector : IDisposable
{
    /// <summary>The size of the packet counter prefix, in bytes.</summary>
    public const int CounterSize = 8;

    /// <summary>The size of the authentication tag, in bytes.</summary>
    public const int TagSize = 16;

    /// <summary>The bytes a protected packet adds to its plaintext.</summary>
    public const int Overhead = CounterSize + TagSize;

    /// <summary>The packets a window channel accepts around its highest: the redundant input range.</summary>
    public const int ReplayWindowSize = 1024;

    /// <summary>
    /// Twelve bytes, the AES-GCM nonce size: four zero bytes then the eight counter bytes, so under
    /// one key the counter alone tells nonces apart.
    /// </summary>
    private const int NonceSize = 12;
    /// <summary>
    /// One replay filter per possible value of the one-byte channel; channel numbers at or above
    /// ChannelCount are refused.
    /// </summary>
    private const int MaxChannels = 256;

    // Built once, so the key schedule is not paid on every packet; the tag size is fixed here.
    private readonly AesGcm _sealCipher;
    private readonly AesGcm _openCipher;
    /// <summary>
    /// Indexed by channel number; its length is the channel count, fixed at construction.
    /// </summary>
    private readonly ReplayFilter[] _replay;

    // The next packet number to seal. Sealing stops short of ulong.MaxValue, so a nonce never repeats.
    private ulong _nextCounter;
    /// <summary>
    /// Each half has its own disposed flag and gate, so sealing and opening never contend; each
    /// flag is read and written only under its half's gate.
    /// </summary>
    private bool _sealDisposed;
    private bool _openDisposed;
    private readonly Lock _sealGate = new();
    private readonly Lock _openGate = new();

    // Filled once with the session's channel assignment and never written again, so concurrent
    // reads are plain array reads.
    private static readonly ReplayMode[] SessionChannelModes = CreateSessionChannelModes();

    /// <summary>
    /// Builds a protector from a sealing and an opening key.
    /// <paramref name="channelModes"/> gives every channel its replay mode, indexed by the
    /// channel's number, so its length is the protector's channel count and at most 256.
    /// </summary>
    /// <remarks><paramref name="firstCounter"/> is the packet number the first sealed packet carries.</remarks>
    internal PacketProtector(ReadOnlySpan<byte> sealKey, ReadOnlySpan<byte> openKey,
                             ReadOnlySpan<ReplayMode> channelModes, ulong firstCounter)
    {
        // A protector serves at most 256 channels: the channel is one byte.
        if (channelModes.Length is < 1 or > MaxChannels)
        {
            throw new ArgumentException($"A protector serves 1 to {MaxChannels} channels.",
                                        nameof(channelModes));
        }

        // A new filter has horizon zero, so on every channel any counter except ulong.MaxValue is
        // fresh at first.
        _replay = new ReplayFilter[channelModes.Length];
        for (int channel = 0; channel < _replay.Length; ++channel)
        {
            _replay[channel] = new ReplayFilter(channelModes[channel]);
        }

        // Both factories pass zero, so the first sealed packet carries counter 0 and counters rise
        // by one per packet across all channels together.
        _nextCounter = firstCounter;

        // The ciphers are built after the channel list is checked and the filters exist, so a bad
        // list throws before any key schedule is made.
        _sealCipher = new AesGcm(sealKey, TagSize);
        // If the opening key is refused, the sealing cipher already built is disposed before the
        // exception leaves, so a failed construction holds no key schedule.
        try { _openCipher = new AesGcm(openKey, TagSize); }
        catch { _sealCipher.Dispose(); throw; }
    }

    /// <summary>
    /// The channel assignment every Galnevia session serves, indexed by channel.
    /// </summary>
    public static ReadOnlySpan<ReplayMode> DefaultChannelModes => SessionChannelModes;

    /// <summary>The channels this protector serves.</summary>
    public int ChannelCount => _replay.Length;

    /// <summary>
    /// Builds the protector used by the connecting side, which sends with the client-to-host key
    /// and reads with the host-to-client one.
    /// </summary>
    public static PacketProtector ForClient(SessionKeys keys) => ForClient(keys, DefaultChannelModes);

    /// <summary>
    /// Builds the protector the client uses, sending with the client-to-host key and reading
    /// with the host-to-client one, with one channel per entry of the mode list.
    /// </summary>
    /// <remarks>
    /// The keys must not already drive a protector: sealing twice under one key repeats nonces.
    /// When the claim fails, the protector is disposed before the exception leaves.
    /// </remarks>
    public static PacketProtector ForClient(SessionKeys keys, ReadOnlySpan<ReplayMode> channelModes)
    {
        // The protector is built before the claim; if the claim fails, Claim disposes it.
        ArgumentNullException.ThrowIfNull(keys);
        // Seals with ClientToHost and opens with HostToClient; ForHost passes the same two keys
        // the other way round, so each side's sealing key is the other side's opening key.
        return Claim(new PacketProtector(keys.ClientToHost, keys.HostToClient, channelModes,
                                         firstCounter: 0), keys, clientToHost: true);
    }

    /// <summary>
    /// Builds the protector the host uses: it seals on the host-to-client key, the key the
    /// client opens with, and opens on the client-to-host key it is sealed with there.
    /// </summary>
    /// <remarks><inheritdoc cref="ForClient(SessionKeys, ReadOnlySpan{ReplayMode})" path="/remarks"/></remarks>
    public static PacketProtector ForHost(SessionKeys keys) => ForHost(keys, DefaultChannelModes);

    /// <inheritdoc cref="ForClient(SessionKeys, ReadOnlySpan{ReplayMode})"/>
    public static PacketProtector ForHost(SessionKeys keys, ReadOnlySpan<ReplayMode> channelModes)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // The claim is on the host-to-client flag, so one SessionKeys can back one client
        // protector and one host protector, but not two of either.
        return Claim(new PacketProtector(keys.HostToClient, keys.ClientToHost, channelModes,
                                         firstCounter: 0), keys, clientToHost: false);
    }

    /// <summary>Protects a plaintext into a freshly allocated packet.</summary>
    public byte[] Seal(byte channel, ReadOnlySpan<byte> plaintext)
    {
        // Checked before allocating, so an unserved channel or an oversized plaintext throws
        // without allocating; the overload below checks again.
        CheckSealArguments(channel, plaintext);
        // Always plaintext plus Overhead: a 100-byte plaintext gives 124 bytes, 8 of counter, 100
        // of ciphertext and 16 of tag.
        var packet = new byte[plaintext.Length + Overhead];
        Seal(channel, plaintext, packet);
        return packet;
    }

    /// <summary>Protects a plaintext, writing the packet into a caller's buffer.</summary>
    public int Seal(byte channel, ReadOnlySpan<byte> plaintext, Span<byte> destination)
    {
        CheckSealArguments(channel, plaintext);

        // Cannot overflow: CheckSealArguments capped the plaintext at int.MaxValue - Overhead.
        int packetLength = plaintext.Length + Overhead;
        if (destination.Length < packetLength)
        {
            throw new ArgumentException($"The destination needs {packetLength} bytes.",
                                        nameof(destination));
        }

        // Trimmed to the packet, so the overlap test and the slices see only the bytes written;
        // bytes past packetLength in the caller's buffer are left as they were.
        destination = destination[..packetLength];
        // Overlap is allowed only when the plaintext starts at destination[CounterSize], the slot
        // its ciphertext takes, so the encryption runs in place; any other overlap throws before a
        // counter is spent.
        if (destination.Overlaps(plaintext, out int offset) && offset != CounterSize)
        {
            throw new ArgumentException("The plaintext may overlap the destination only at "
                                            + "the offset of the ciphertext.",
                                        nameof(destination));
        }

        // The nonce is four zero bytes followed by the little-endian packet counter.
        Span<byte> nonce = stackalloc byte[NonceSize];
        // The first four bytes must be zero in every nonce, because TryOpen rebuilds the nonce
        // with the same zero prefix.
        nonce.Clear();
        // The channel byte is authenticated but not sent, so opening a packet under another
        // channel number fails the tag check.
        ReadOnlySpan<byte> associatedData = [channel];

        // One packet number orders every channel; taking it and sealing happen under the gate,
        // so no two packets share a number.
        using (_sealGate.EnterScope())
        {
            // Checked under the gate, so Dispose cannot release the cipher between this check and
            // the Encrypt below.
            ObjectDisposedException.ThrowIf(_sealDisposed, this);

            ulong counter = _nextCounter;
            // Tested before the increment, so the field never wraps to zero and ulong.MaxValue is
            // never sealed; ReplayFilter refuses that value anyway.
            if (counter == ulong.MaxValue)
            {
                // The counter is spent; a session that long is over.
                throw new InvalidOperationException("The packet counter of this session is used up.");
            }

            // Advanced before encrypting, so even if Encrypt throws, this number is not handed out
            // again.
            _nextCounter = counter + 1;
            // The counter fills nonce bytes 4 to 11: counter 5 gives the nonce 00 00 00 00 05 00
            // 00 00 00 00 00 00.
            BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], counter);

            // The ciphertext follows the counter and the tag follows the ciphertext, the same
            // slices TryOpen reads.
            _sealCipher.Encrypt(nonce, plaintext,
                                ciphertext: destination.Slice(CounterSize, plaintext.Length),
                                tag: destination.Slice(CounterSize + plaintext.Length, TagSize),
                                associatedData);
        }

        // The packet opens with the counter, the last eight bytes of the nonce.
        nonce[4..].CopyTo(destination);
        // The copy of the counter ran outside the gate because the nonce is local to this call.
        return packetLength;
    }

    /// <summary>
    /// Authenticates a packet and returns its plaintext, or false if the authentication tag does
    /// not match, the packet counter is not fresh, or the channel is not one of this protector's.
    /// </summary>
    /// <remarks>
    /// Freshness is checked before the tag: a counter the channel's filter refuses fails
    /// without any decryption.
    /// </remarks>
    public bool TryOpen(byte channel, ReadOnlySpan<byte> packet,
                        [NotNullWhen(true)] out byte[]? plaintext)
    {
        plaintext = null;
        // Refused before allocating; a packet of exactly 24 bytes is valid and opens to an empty
        // plaintext.
        if (channel >= _replay.Length || packet.Length < Overhead)
        {
            return false;
        }

        // Sized exactly, so the span overload's destination check always passes and the array is
        // returned whole.
        var decrypted = new byte[packet.Length - Overhead];
        // On failure the array is dropped and the out parameter stays null, so no unauthenticated
        // bytes reach the caller.
        if (!TryOpen(channel, packet, decrypted, out int bytesWritten))
        {
            return false;
        }

        plaintext = decrypted;
        return true;
    }

    /// <summary>
    /// Authenticates a packet, writing its plaintext into a caller's buffer. The destination
    /// may overlap the packet only at the offset of the ciphertext.
    /// </summary>
    public bool TryOpen(byte channel, ReadOnlySpan<byte> packet, Span<byte> destination,
                        out int bytesWritten)
    {
        bytesWritten = 0;
        // Unknown channels and short packets return false like a failed tag, so callers treat
        // every unopenable packet the same way.
        if (channel >= _replay.Length || packet.Length < Overhead)
        {
            return false;
        }

        int plainLength = packet.Length - Overhead;
        // A short destination returns false here, while Seal throws for one.
        if (destination.Length < plainLength)
        {
            return false;
        }

        destination = destination[..plainLength];
        // The offset is where destination starts within packet; only packet[CounterSize], over the
        // ciphertext, is accepted, which decrypts in place.
        if (packet.Overlaps(destination, out int offset))
        {
            // Decryption reads the ciphertext as it writes the plaintext.
            if (offset != CounterSize)
            {
                throw new ArgumentException("The destination may overlap the packet only at "
                                                + "the offset of the ciphertext.",
                                            nameof(destination));
            }
        }

        // The counter comes from the packet unverified; it is bound into the nonce, so a changed
        // counter fails the tag.
        ulong counter = BinaryPrimitives.ReadUInt64LittleEndian(packet);

        Span<byte> nonce = stackalloc byte[NonceSize];
        nonce.Clear();
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], counter);
        // Must be the channel byte the sender sealed with; a mismatch shows up only as a failed
        // tag.
        ReadOnlySpan<byte> associatedData = [channel];

        // The disposal check, the replay check and the decryption run under the gate, so a
        // concurrent Dispose cannot free the key mid-decrypt. The counter is registered only
        // once the packet authenticated: a bad tag must not move the replay window.
        using (_openGate.EnterScope())
        {
            // A disposed protector reports every packet as unopenable, while Seal throws after
            // Dispose.
            if (_openDisposed)
            {
                return false;
            }

            ReplayFilter replay = _replay[channel];
            // Example on a Window channel whose highest accepted counter is 2000: 2000 itself, any
            // counter already accepted and anything below 977 fail here; an Ordered channel
            // refuses everything up to 2000.
            if (!replay.IsFresh(counter))
            {
                return false;
            }

            try
            {
                // The tag covers nonce, ciphertext and channel byte together, so a change to any
                // of them throws here.
                _openCipher.Decrypt(nonce,
                                    ciphertext: packet.Slice(CounterSize, plainLength),
                                    tag: packet.Slice(CounterSize + plainLength, TagSize),
                                    plaintext: destination,
                                    associatedData);
            }
            catch (CryptographicException)
            {
                // A forged or corrupted packet returns false and leaves the replay filter as it
                // was.
                return false;
            }

            // Recorded while the gate is still held, so two threads opening the same packet cannot
            // both pass IsFresh.
            replay.Accept(counter);
        }

        bytesWritten = plainLength;
        return true;
    }

    /// <summary>
    /// Disposes this protector's key schedules, seal half and open half independently: a
    /// receiver loop that is shutting down must not wait on a sender that is still protecting,
    /// and the other way round.
    /// </summary>
    public void Dispose()
    {
        // Each half is released under its own gate, so Dispose waits only for an operation already
        // running in that half; a second Dispose finds both flags set and does nothing.
        using (_sealGate.EnterScope())
        {
            if (!_sealDisposed)
            {
                _sealDisposed = true;
                _sealCipher.Dispose();
            }
        }

        using (_openGate.EnterScope())
        {
            if (!_openDisposed)
            {
                _openDisposed = true;
                _openCipher.Dispose();
            }
        }
    }

    /// <summary>
    /// Marks the protector as the keys' sealing side, unless the keys already drive one:
    /// sealing twice under them repeats nonces, so the protector is disposed and the call throws.
    /// </summary>
    private static PacketProtector Claim(PacketProtector protector, SessionKeys keys,
                                         bool clientToHost)
    {
        // TryClaimSealing sets the direction's flag atomically, so when two factories race on the
        // same keys and side, exactly one wins.
        if (keys.TryClaimSealing(clientToHost))
        {
            return protector;
        }

        // The losing protector is disposed, so its key schedules do not outlive the failed call.
        protector.Dispose();
        throw new InvalidOperationException("These session keys already back a protector for this "
                                                + "side. Another one would repeat nonces; run a "
                                                + "new handshake instead.");
    }

    /// <summary>The channel group Galnevia serves: all six channels.</summary>
    private static ReplayMode[] CreateSessionChannelModes() =>
    [
        ReplayMode.Ordered, ReplayMode.Window, ReplayMode.Window,
        ReplayMode.Ordered, ReplayMode.Ordered, ReplayMode.Ordered
    ];

    private void CheckSealArguments(byte channel, ReadOnlySpan<byte> plaintext)
    {
        // Seal throws for an unserved channel, while TryOpen returns false for one.
        if (channel >= _replay.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(channel), channel,
                "The channel is not served by this protector.");
        }

        // Keeps plaintext.Length + Overhead within int: plaintexts of int.MaxValue - 23 bytes or
        // more are refused.
        if (plaintext.Length > int.MaxValue - Overhead)
        {
            throw new ArgumentException("The plaintext is too long.", nameof(plaintext));
        }
    }
}
