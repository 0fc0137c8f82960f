/*
 * Seals and opens secrets with one 32-byte key kept in a file and cached per instance after its
 * first successful load. Protect may create the key, while Unprotect only reads it. Creation
 * writes without overwriting, so when processes race the losers wipe their key and read the
 * winner's, for up to three rounds. After every successful read or write, the file's Unix mode is
 * narrowed to owner read and write.
 */
using System.Security.Cryptography;
using Galnevia.Crypto;

namespace Galnevia.Client.Core;

/// <summary>
/// Seals secrets with <see cref="SecretEnvelope"/> under a 256-bit key kept in a file only this user
/// may read. Anyone who can read the key can read what it seals, so it is worth what the file's own
/// protection is worth.
/// </summary>
public sealed class FileKeySecretProtector : ISecretProtector
{
    /// <summary>The key file's usual name.</summary>
    public const string DefaultKeyFileName = "state.key";

    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>How many times a losing concurrent first use is retried before giving up.</summary>
    private const int Attempts = 3;

    /// <summary>
    /// Passed along with the key to every Seal and Open call this instance makes.
    /// </summary>
    private readonly string _purpose;
    private readonly Lock _gate = new();
    /// <summary>
    /// Null until a load or create succeeds, then reused for the object's lifetime without
    /// re-reading the file, even if the file later changes.
    /// </summary>
    private byte[]? _key;

    public FileKeySecretProtector(string keyPath, string purpose)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyPath);
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        // Made absolute once, so a later change of working directory does not move the key, and
        // error messages name the full path.
        KeyPath = Path.GetFullPath(keyPath);
        _purpose = purpose;
    }

    /// <summary>Where the key is.</summary>
    public string KeyPath { get; }

    public byte[] Protect(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        return SecretEnvelope.Seal(MasterKey(create: true), _purpose, plaintext);
    }

    public byte[] Unprotect(byte[] protectedData)
    {
        ArgumentNullException.ThrowIfNull(protectedData);

        // A missing key is not created here: a new one could not open what the old one sealed.
        return SecretEnvelope.Open(MasterKey(create: false), _purpose, protectedData);
    }

    /// <summary>The key in this object, reading or making it once.</summary>
    private byte[] MasterKey(bool create)
    {
        // Within this process; the file itself settles races between processes.
        using var _ = _gate.EnterScope();
        // A failed load throws and leaves _key null, so the next call tries again. For example,
        // Unprotect before any key exists fails, and a later Protect can still create the key.
        return _key ??= LoadOrCreate(create);
    }

    private byte[] LoadOrCreate(bool create)
    {
        // Each round reads first and tries to create only when no file exists, so a lost race is
        // followed by a read of the other writer's key in the next round.
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            if (Read() is { } existing)
            {
                return existing;
            }

            if (!create)
            {
                throw new CryptographicException($"There is no key in '{KeyPath}' to unprotect the data with.");
            }

            // 32 random bytes from the cryptographic generator give the 256-bit key.
            var fresh = RandomNumberGenerator.GetBytes(32);

            // Only one writer wins; a loser drops its own key and reads the winner's.
            if (TryCreate(fresh))
            {
                return fresh;
            }

            // The losing key never sealed anything, so it is wiped before the next round.
            CryptographicOperations.ZeroMemory(fresh);
        }

        // Only a deletion between their write and this read can land us here.
        throw new CryptographicException($"The key in '{KeyPath}' was made by somebody else and was gone again before it could be read.");
    }

    /// <summary>The key on disk, or null when there is none.</summary>
    private byte[]? Read()
    {
        byte[] raw;
        try
        {
            raw = AtomicFile.Read(KeyPath, 32);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only a missing file or directory means "no key"; Unprotect then throws, and Protect
            // goes on to create one.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A key that exists but cannot be read is an error, not a reason to make a new one.
            throw new CryptographicException($"The key in '{KeyPath}' cannot be read: {ex.Message}", ex);
        }

        // A file of the wrong size is neither used nor replaced, so a damaged file stops both
        // Protect and Unprotect instead of being overwritten.
        if (raw.Length != 32)
        {
            CryptographicOperations.ZeroMemory(raw);
            throw new CryptographicException($"'{KeyPath}' is not a key of 32 bytes; it is left as it is.");
        }

        // Applied on every read, so a key file whose mode was widened since it was made is
        // narrowed again when loaded.
        RestrictToOwner();
        return raw;
    }

    private bool TryCreate(byte[] key)
    {
        try
        {
            // The parent directory is created first, so a write into a directory that does not
            // exist yet can still succeed.
            var parent = Path.GetDirectoryName(KeyPath);
            if (!string.IsNullOrEmpty(parent))
            {
                ClientPaths.CreateDirectory(parent);
            }

            // The refusal to overwrite decides the race: a false result means a file already
            // exists, and the caller goes back to reading it.
            if (!AtomicFile.Write(KeyPath, key, overwrite: false))
            {
                // Somebody else's key is already there.
                return false;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Creation failures surface as CryptographicException like every other key failure,
            // with the original cause kept as the inner exception.
            throw new CryptographicException($"The key in '{KeyPath}' cannot be made: {ex.Message}", ex);
        }

        RestrictToOwner();
        return true;
    }

    /// <remarks>
    /// Narrows the key to 0600 on Unix. On Windows the file keeps what its directory grants.
    /// </remarks>
    private void RestrictToOwner()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // Any bit outside owner read and write triggers a reset. For example, 0644 becomes
            // 0600, while 0600 or 0400 is left as it is.
            if ((File.GetUnixFileMode(KeyPath) & ~OwnerOnly) != 0)
            {
                File.SetUnixFileMode(KeyPath, OwnerOnly);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The key stays usable even when its mode cannot be narrowed.
        }
    }
}
