/*
 * Writes, reads and checks a signed receipt that ties an account key and account name to one
 * admission's session id and one host device id. Issue lays out the version, three 16-byte ids, a
 * little-endian name length and the UTF-8 name, signs that prefix through ServerSignedBlock and
 * then reparses the bytes, so issued and received proofs come from the same reader. TryParse
 * checks only the layout and the name's UTF-8. Check later verifies the signature against the
 * given keys and compares the ids with the expected session and device. Shorten lets a caller fit
 * a name under the 64-byte limit before issuing.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Galnevia.Crypto.Tickets;

/// <summary>
/// A small signed receipt that names the account owning the host, made for one client's
/// admission and one host device.
/// </summary>
public sealed class OwnerProof
{
    /// <summary>The version of a proof.</summary>
    public const byte Version = 1;

    /// <summary>
    /// The most bytes of UTF-8 in the name of the account, 64.
    /// <see cref="Shorten" /> cuts a longer name at whole characters; a proof is not issued for a
    /// longer name.
    /// </summary>
    public const int MaxAccountNameBytes = 64;

    /// <summary>
    /// Offsets follow one another: session id at 1, account key at 17, device id at 33 and the name
    /// length at 49, so the name starts at 51.
    /// </summary>
    private const int IdSize = 16;
    private const int SessionIdOffset = 1;
    private const int AccountKeyOffset = SessionIdOffset + IdSize;
    private const int DeviceIdOffset = AccountKeyOffset + IdSize;
    private const int NameOffset = DeviceIdOffset + IdSize;

    /// <summary>
    /// With an empty name a proof is 49 + 2 + 66 = 117 bytes; with a 64-byte name it is 181 bytes.
    /// </summary>
    private const int MinSize = NameOffset + sizeof(ushort) + ServerSignedBlock.SignatureBlobSize;
    private const int MaxSize = NameOffset + sizeof(ushort) + MaxAccountNameBytes + ServerSignedBlock.SignatureBlobSize;

    private const int MaxTextLength = 244;

    /// <summary>
    /// Throws on invalid bytes or unpaired surrogates instead of substituting them, so bad names
    /// are refused rather than changed, and no byte order mark is written.
    /// </summary>
    private static readonly UTF8Encoding NameEncoding = new(false, true);

    private static ReadOnlySpan<byte> SignatureLabel => "FV1-owner"u8;

    private readonly byte[] _bytes;

    private OwnerProof(byte[] bytes, string accountName)
    {
        _bytes = bytes;
        AccountName = accountName;
    }

    /// <summary>The random of the client's admission this receipt is for.</summary>
    public ReadOnlyMemory<byte> SessionId => _bytes.AsMemory(SessionIdOffset, IdSize);

    /// <summary>The random of the account on the host, whose name is below.</summary>
    public ReadOnlyMemory<byte> AccountKey => _bytes.AsMemory(AccountKeyOffset, IdSize);

    /// <summary>The account key as 32 characters of hexadecimal.</summary>
    public string AccountKeyText => Convert.ToHexStringLower(AccountKey.Span);

    /// <summary>The random of the host device, 16 bytes.</summary>
    public ReadOnlyMemory<byte> HostDeviceId => _bytes.AsMemory(DeviceIdOffset, IdSize);

    /// <summary>The name of the account, at most <see cref="MaxAccountNameBytes" /> of UTF-8.</summary>
    public string AccountName { get; }

    /// <summary>The receipt as its bytes.</summary>
    public ReadOnlyMemory<byte> Bytes => _bytes;

    /// <summary>Reads a receipt someone received.</summary>
    public static OwnerProof Parse(ReadOnlySpan<byte> bytes)
    {
        return TryParse(bytes, out var proof) ? proof : throw new FormatException("Not an owner proof.");
    }

    /// <summary>Reads a receipt someone received. False when they are not a receipt.</summary>
    public static bool TryParse(ReadOnlySpan<byte> bytes, [NotNullWhen(true)] out OwnerProof? proof)
    {
        proof = null;

        // The size range is checked first, so reading the length at offset 49 always stays within
        // the span.
        if (bytes.Length < MinSize || bytes.Length > MaxSize || bytes[0] != Version)
        {
            return false;
        }

        // For a 3-byte name such as "bob", the signature starts at 49 + 2 + 3 = 54 and the proof
        // must be exactly 120 bytes.
        var nameSize = BinaryPrimitives.ReadUInt16LittleEndian(bytes[NameOffset..]);
        var signatureOffset = NameOffset + sizeof(ushort) + nameSize;

        // The stated name length must account for every byte up to a single 66-byte signature
        // blob, so extra or missing bytes fail here.
        if (nameSize > MaxAccountNameBytes || !ServerSignedBlock.EndsWithSignature(bytes, signatureOffset))
        {
            return false;
        }

        string accountName;

        try
        {
            accountName = NameEncoding.GetString(bytes.Slice(NameOffset + sizeof(ushort), nameSize));
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        // Copied, so the proof owns its bytes and later changes to the caller's buffer cannot
        // alter it.
        proof = new OwnerProof(bytes.ToArray(), accountName);
        return true;
    }

    /// <summary>
    /// Cuts a name to <see cref="MaxAccountNameBytes" /> of UTF-8 at whole characters.
    /// A character that the encoding cannot take is left out.
    /// </summary>
    public static string Shorten(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var result = new StringBuilder();
        var bytes = 0;
        // Walks text elements rather than chars, so a base letter with combining marks, or a
        // surrogate pair, is kept or dropped as a whole.
        var characters = StringInfo.GetTextElementEnumerator(name);

        while (characters.MoveNext())
        {
            var character = characters.GetTextElement();

            int characterBytes;

            try
            {
                characterBytes = NameEncoding.GetByteCount(character);
            }
            catch (EncoderFallbackException)
            {
                // An element the strict encoding cannot take, such as a lone surrogate, is skipped
                // and the walk goes on.
                continue;
            }

            // Stops at the first element that would pass 64 bytes, even if a later, shorter one
            // would fit; with 62 bytes used, a 4-byte emoji ends the name at 62 bytes.
            if (bytes + characterBytes > MaxAccountNameBytes)
            {
                break;
            }

            result.Append(character);
            bytes += characterBytes;
        }

        return result.ToString();
    }

    /// <summary>
    /// Checks the receipt: the signature of its claim and that the receipt was made for this
    /// client's admission and this host, not for another.
    /// </summary>
    public OwnerProofVerdict Check(IReadOnlyList<IdentityPublicKey> keys, ReadOnlySpan<byte> sessionId,
        ReadOnlySpan<byte> hostDeviceId)
    {
        // Throws for a null list, a null key or more than two keys; an empty list gives a verdict
        // instead of an exception.
        ServerSignedBlock.CheckKeys(keys);

        if (keys.Count == 0)
        {
            return OwnerProofVerdict.NoKeys;
        }

        // The signature is checked before the ids, so WrongSession or WrongDevice is only reported
        // for a proof signed by one of the keys.
        if (!ServerSignedBlock.IsSigned(keys, SignatureLabel, _bytes))
        {
            return OwnerProofVerdict.BadSignature;
        }

        // FixedTimeEquals is false when the lengths differ, so a session id of the wrong size
        // gives WrongSession.
        if (!CryptographicOperations.FixedTimeEquals(SessionId.Span, sessionId))
        {
            return OwnerProofVerdict.WrongSession;
        }

        if (!CryptographicOperations.FixedTimeEquals(HostDeviceId.Span, hostDeviceId))
        {
            return OwnerProofVerdict.WrongDevice;
        }

        return OwnerProofVerdict.Ok;
    }

    /// <summary>Writes and signs a receipt.</summary>
    internal static OwnerProof Issue(IdentityKey signer, ReadOnlySpan<byte> sessionId,
        ReadOnlySpan<byte> accountKey, ReadOnlySpan<byte> hostDeviceId, string accountName)
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(accountName);

        ServerSignedBlock.CheckSize(sessionId, IdSize, nameof(sessionId));
        ServerSignedBlock.CheckSize(accountKey, IdSize, nameof(accountKey));
        ServerSignedBlock.CheckSize(hostDeviceId, IdSize, nameof(hostDeviceId));

        byte[] nameBytes;

        try
        {
            nameBytes = NameEncoding.GetBytes(accountName);
        }
        catch (EncoderFallbackException exception)
        {
            throw new ArgumentException("The name of the account is not valid text.", nameof(accountName),
                exception);
        }

        // Longer names are refused here rather than cut; Shorten can bring a name within the limit
        // first.
        if (nameBytes.Length > MaxAccountNameBytes)
        {
            throw new ArgumentException($"The name of the account in a proof is at most {MaxAccountNameBytes} bytes of UTF-8.",
                nameof(accountName));
        }

        var signatureOffset = NameOffset + sizeof(ushort) + nameBytes.Length;
        var bytes = new byte[signatureOffset + ServerSignedBlock.SignatureBlobSize];

        bytes[0] = Version;
        sessionId.CopyTo(bytes.AsSpan(SessionIdOffset));
        accountKey.CopyTo(bytes.AsSpan(AccountKeyOffset));
        hostDeviceId.CopyTo(bytes.AsSpan(DeviceIdOffset));
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(NameOffset), (ushort)nameBytes.Length);
        nameBytes.CopyTo(bytes.AsSpan(NameOffset + sizeof(ushort)));

        // Signs every byte before the blob, from the version through the last name byte, with this
        // record's own label placed first in the transcript.
        ServerSignedBlock.PutSignature(bytes.AsSpan(signatureOffset), signer, SignatureLabel,
            bytes.AsSpan(0, signatureOffset));

        // Reparsing builds the returned proof the same way as a received one, over a copy of this
        // array.
        return Parse(bytes);
    }
}
