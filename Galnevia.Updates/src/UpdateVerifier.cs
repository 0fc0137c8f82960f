/*
 * Checks update descriptors and downloaded files against a fixed set of signing keys. VerifyInfo
 * rejects an incomplete descriptor, or one whose version and hash lack a valid signature from the
 * stored keys. HoldsAsync runs VerifyInfo first, then compares the file's length with the signed
 * size and streams a SHA-256 over it. VerifyFileAsync turns a false result from HoldsAsync into an
 * exception. The key list is copied once at construction and only read afterwards.
 */
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Rest;
using System.Security.Cryptography;

namespace Galnevia.Updates;

/// <summary>
/// The double-build rule of the application updater: a build is accepted only when a
/// Galnevia Ed25519 key — the build key embedded in every client, or a registered extra key —
/// signs both its version and the SHA-256 of its bytes, and when those bytes actually hash to
/// that value. The directory that serves files adds no authority.
/// </summary>
internal sealed class UpdateVerifier
{
    private const int BufferSize = 64 * 1024;

    private readonly IReadOnlyList<IdentityPublicKey> _trustedKeys;

    internal UpdateVerifier(IReadOnlyList<IdentityPublicKey> trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        // ToArray takes a copy, so later changes to the caller's list cannot add or remove trusted
        // keys.
        _trustedKeys = trustedKeys.ToArray();
    }

    public static UpdateVerifier BuiltIn { get; } = new(TicketKeys.BuiltIn);

    /// <summary>
    /// Verifies the descriptor of a build: a version, a file name and a positive size, and the
    /// trusted Ed25519 signature over its version and offered hash. Carries no trust of its
    /// own; the signature decides.
    /// </summary>
    public void VerifyInfo(UpdateInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // These cheap field checks run before the signature check, so a descriptor with an empty
        // version or zero size is rejected without touching the keys.
        if (string.IsNullOrWhiteSpace(info.Version)
            || string.IsNullOrWhiteSpace(info.FileName)
            || info.Size <= 0)
        {
            throw new UpdateVerificationException("The server described the build incompletely.");
        }

        if (!BuildSignature.Verify(info.Version, info.Sha256, info.Signature, _trustedKeys))
        {
            throw new UpdateVerificationException("The build has no valid signature from a trusted build key.");
        }
    }

    /// <summary>
    /// Whether the file at <paramref name="path"/> is byte-for-byte the build the descriptor
    /// signed for, its hash streamed, never buffered whole. A vanished or unreadable file is
    /// simply not a held build.
    /// </summary>
    public async Task<bool> HoldsAsync(
        string path,
        UpdateInfo info,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // An unsigned or malformed descriptor throws here instead of returning false, so false
        // always means the file itself did not match.
        VerifyInfo(info);

        try
        {
            await using var file = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                BufferSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // A wrong length ends the check without reading, e.g. a signed size of 1000 against a
            // 999-byte file.
            if (file.Length != info.Size)
            {
                return false;
            }

            // The hash covers everything from the current position to the end of the stream.
            var hash = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
            // Length was read once at open; the rest of the file is what gets hashed, so it
            // must still be that length when the hash completes.
            return file.Position == info.Size
                && string.Equals(Convert.ToHexStringLower(hash), info.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Succeeds only if <see cref="HoldsAsync"/> does.
    /// </summary>
    public async Task VerifyFileAsync(
        string path,
        UpdateInfo info,
        CancellationToken cancellationToken = default)
    {
        if (!await HoldsAsync(path, info, cancellationToken).ConfigureAwait(false))
        {
            throw new UpdateVerificationException("The file's size or hash differs from the signed build description.");
        }
    }
}
