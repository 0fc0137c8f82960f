/*
 * Writes, reads and checks an agent's fixed-size signed answer to a pairing: account key, device
 * id, nonce, SID hash and signing date. SidHashOf derives the hash from a SID and a nonce. Issue
 * lays the fields out at fixed offsets, signs them through ServerSignedBlock and reparses the
 * result. TryParse checks only the size, version, blob header and date range. Check then verifies
 * the signature under the given keys before comparing the device id, nonce and SID hash with the
 * values the pairing expects.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Galnevia.Crypto.Tickets;

/// <summary>
/// The answer of an agent to a pairing: its signature over the account, this agent, a nonce,
/// the hash of the SID of the pairing and the date of signing.
/// </summary>
public sealed class PairProof
{
    /// <summary>The version of a proof.</summary>
    public const byte Version = 1;

    /// <summary>The size of the random of an account, 16 bytes.</summary>
    public const int AccountKeySize = 16;

    /// <summary>The size of the random of an agent, 16 bytes.</summary>
    public const int DeviceIdSize = 16;

    /// <summary>The size of the random that goes with the hash of the SID.</summary>
    public const int NonceSize = 32;

    /// <summary>The size of the hash of the SID.</summary>
    public const int SidHashSize = 32;

    /// <summary>
    /// 1 + 16 + 16 + 32 + 32 + 8 = 105 signed bytes; with the 66-byte blob, a proof is always 171
    /// bytes.
    /// </summary>
    private const int SignedSize = sizeof(byte) + AccountKeySize + DeviceIdSize + NonceSize + SidHashSize +
                                   sizeof(long);

    /// <summary>The size of a proof, fixed.</summary>
    public const int EncodedSize = SignedSize + ServerSignedBlock.SignatureBlobSize;

    /// <summary>
    /// Offsets: account key at 1, device id at 17, nonce at 33, SID hash at 65 and the date at 97.
    /// </summary>
    private const int AccountKeyOffset = sizeof(byte);
    private const int DeviceIdOffset = AccountKeyOffset + AccountKeySize;
    private const int NonceOffset = DeviceIdOffset + DeviceIdSize;
    private const int SidHashOffset = NonceOffset + NonceSize;
    private const int IssuedAtOffset = SidHashOffset + SidHashSize;

    private static ReadOnlySpan<byte> SignatureLabel => "FV1-pair"u8;
    private static ReadOnlySpan<byte> SidLabel => "FV1-pair-sid"u8;
    private static readonly UTF8Encoding SidEncoding = new(false, true);

    private readonly byte[] _bytes;

    private PairProof(byte[] bytes, long issuedAt)
    {
        _bytes = bytes;
        IssuedAt = issuedAt;
    }

    /// <summary>The account random.</summary>
    public ReadOnlyMemory<byte> AccountKey => _bytes.AsMemory(AccountKeyOffset, AccountKeySize);

    /// <summary>The account random as 32 characters of hexadecimal.</summary>
    public string AccountKeyText => Convert.ToHexStringLower(AccountKey.Span);

    /// <summary>The random of the agent.</summary>
    public ReadOnlyMemory<byte> HostDeviceId => _bytes.AsMemory(DeviceIdOffset, DeviceIdSize);

    /// <summary>The random that goes with the hash of the SID.</summary>
    public ReadOnlyMemory<byte> Nonce => _bytes.AsMemory(NonceOffset, NonceSize);

    /// <summary>The hash of the SID with this nonce.</summary>
    public ReadOnlyMemory<byte> SidHash => _bytes.AsMemory(SidHashOffset, SidHashSize);

    /// <summary>The date of the signing in seconds of the Unix epoch.</summary>
    public long IssuedAt { get; }

    /// <summary>The proof as an agent sends it, fixed.</summary>
    public ReadOnlyMemory<byte> Bytes => _bytes;

    /// <summary>Reads a proof from an agent. Needs <see cref="EncodedSize" /> bytes.</summary>
    public static PairProof Parse(ReadOnlySpan<byte> bytes)
    {
        return TryParse(bytes, out var proof) ? proof : throw new FormatException("Not a pair proof.");
    }

    /// <summary>Reads a proof from an agent. False when it is not a proof of <see cref="EncodedSize" /> bytes.</summary>
    public static bool TryParse(ReadOnlySpan<byte> bytes, [NotNullWhen(true)] out PairProof? proof)
    {
        proof = null;

        // An exact size is needed because every field sits at a fixed offset.
        if (bytes.Length != EncodedSize || bytes[0] != Version)
        {
            return false;
        }

        // The blob must start right after the 105 signed bytes and carry a length of 64.
        if (!ServerSignedBlock.EndsWithSignature(bytes, SignedSize))
        {
            return false;
        }

        var issuedAt = BinaryPrimitives.ReadUInt64LittleEndian(bytes[IssuedAtOffset..]);

        // Issue writes the date from a non-negative long, so a value with the top bit set is
        // refused, which keeps the cast below non-negative.
        if (issuedAt > long.MaxValue)
        {
            return false;
        }

        proof = new PairProof(bytes.ToArray(), (long)issuedAt);
        return true;
    }

    /// <summary>SHA256 over the label, the SID and the nonce, the hash that a proof signs.</summary>
    public static byte[] SidHashOf(string sid, ReadOnlySpan<byte> nonce)
    {
        // A null or empty SID throws, and the nonce must be exactly 32 bytes.
        ArgumentException.ThrowIfNullOrEmpty(sid);
        ServerSignedBlock.CheckSize(nonce, NonceSize, nameof(nonce));

        byte[] sidBytes;

        try
        {
            sidBytes = SidEncoding.GetBytes(sid);
        }
        catch (EncoderFallbackException exception)
        {
            throw new ArgumentException("The SID is not valid text.", nameof(sid), exception);
        }

        // The transcript is the label, then the SID's UTF-8, then the nonce, with no separators;
        // the SHA256 result is always 32 bytes, matching SidHashSize.
        var transcript = new byte[SidLabel.Length + sidBytes.Length + NonceSize];
        SidLabel.CopyTo(transcript);
        sidBytes.CopyTo(transcript.AsSpan(SidLabel.Length));
        nonce.CopyTo(transcript.AsSpan(SidLabel.Length + sidBytes.Length));

        return SHA256.HashData(transcript);
    }

    /// <summary>
    /// Checks the proof against a pairing: its signature, that this agent signed the pairing and
    /// that the hash signed is of the right SID.
    /// </summary>
    public PairProofVerdict Check(IReadOnlyList<IdentityPublicKey> keys, ReadOnlySpan<byte> hostDeviceId,
        ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> sidHash)
    {
        ServerSignedBlock.CheckKeys(keys);

        if (keys.Count == 0)
        {
            return PairProofVerdict.NoKeys;
        }

        // Verified before any field is compared, so the Wrong verdicts only describe proofs signed
        // by one of the keys.
        if (!ServerSignedBlock.IsSigned(keys, SignatureLabel, _bytes))
        {
            return PairProofVerdict.BadSignature;
        }

        // Comparisons run in the order device, nonce, SID hash, and the first mismatch decides the
        // verdict; an argument of the wrong length compares unequal.
        if (!CryptographicOperations.FixedTimeEquals(HostDeviceId.Span, hostDeviceId))
        {
            return PairProofVerdict.WrongDevice;
        }

        if (!CryptographicOperations.FixedTimeEquals(Nonce.Span, nonce))
        {
            return PairProofVerdict.WrongNonce;
        }

        if (!CryptographicOperations.FixedTimeEquals(SidHash.Span, sidHash))
        {
            return PairProofVerdict.WrongSid;
        }

        return PairProofVerdict.Ok;
    }

    /// <summary>Writes and signs a proof.</summary>
    internal static PairProof Issue(IdentityKey signer, ReadOnlySpan<byte> accountKey,
        ReadOnlySpan<byte> hostDeviceId, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> sidHash, long issuedAt)
    {
        ArgumentNullException.ThrowIfNull(signer);
        // Negative dates throw, so every issued proof passes the range check in TryParse.
        ArgumentOutOfRangeException.ThrowIfNegative(issuedAt);

        ServerSignedBlock.CheckSize(accountKey, AccountKeySize, nameof(accountKey));
        ServerSignedBlock.CheckSize(hostDeviceId, DeviceIdSize, nameof(hostDeviceId));
        ServerSignedBlock.CheckSize(nonce, NonceSize, nameof(nonce));
        ServerSignedBlock.CheckSize(sidHash, SidHashSize, nameof(sidHash));

        var bytes = new byte[EncodedSize];

        bytes[0] = Version;
        accountKey.CopyTo(bytes.AsSpan(AccountKeyOffset));
        hostDeviceId.CopyTo(bytes.AsSpan(DeviceIdOffset));
        nonce.CopyTo(bytes.AsSpan(NonceOffset));
        sidHash.CopyTo(bytes.AsSpan(SidHashOffset));
        // Written as unsigned 64-bit little-endian; a non-negative long keeps its value through
        // the cast.
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(IssuedAtOffset), (ulong)issuedAt);

        // The blob fills the last 66 bytes and signs bytes 0 to 104 under the pair label.
        ServerSignedBlock.PutSignature(bytes.AsSpan(SignedSize), signer, SignatureLabel, bytes.AsSpan(0, SignedSize));

        return Parse(bytes);
    }
}
