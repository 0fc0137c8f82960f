/*
 * Keeps one identity key per path on disk as a PEM PRIVATE KEY block. LoadOrCreate generates a key
 * and tries to publish it with a no-overwrite atomic write. If another process won the race, it
 * discards its own key and loads the other one, so all callers settle on the same file. Load and
 * TryCreate zero their plaintext buffers in finally blocks whatever the outcome.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Security.Cryptography;

namespace Galnevia.Crypto;

/// <summary>
/// Storage for an <see cref="IdentityKey"/>, so a host keeps its identity
/// across restarts.
/// </summary>
/// <remarks>
/// An unencrypted PKCS#8 key in a PEM block. The file is a secret.
/// </remarks>
public static class IdentityKeyFile
{
    /// <summary>Every valid file is a short PEM block around a P-256 key.</summary>
    private const int MaxFileSize = 16_384;

    /// <summary>
    /// The label a PKCS#8 private key carries.
    /// </summary>
    private static ReadOnlySpan<byte> PemLabel => "PRIVATE KEY"u8;

    /// <summary>
    /// Returns the key at <paramref name="path"/>, creating it and the file
    /// if there is none.
    /// </summary>
    /// <exception cref="InvalidDataException"><paramref name="path"/> holds something else.</exception>
    public static IdentityKey LoadOrCreate(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // The existence check is only a shortcut. If a file appears in between, the no-overwrite
        // write below still decides the race.
        if (!File.Exists(path))
        {
            var created = IdentityKey.Generate();
            try
            {
                if (TryCreate(path, created))
                {
                    // Ownership of created passes to the caller here.
                    return created;
                }
            }
            catch
            {
                created.Dispose();
                throw;
            }

            // Somebody else's file was written first, so that is the key.
            created.Dispose();
        }

        return Load(path);
    }

    /// <summary>Reads the key at <paramref name="path"/>.</summary>
    /// <exception cref="InvalidDataException"><paramref name="path"/> does not hold a PKCS#8 P-256 key in PEM form.</exception>
    public static IdentityKey Load(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // The size cap bounds what is read, and AtomicFile.Read refuses anything larger before
        // allocating.
        byte[] content = AtomicFile.Read(path, MaxFileSize);

        byte[]? der = null;
        try
        {
            // Only the first PEM block is used, and its label must be exactly PRIVATE KEY. A block
            // with any other label, such as a certificate, is refused.
            if (!PemEncoding.TryFindUtf8(content, out PemFields fields)
                || !content.AsSpan(fields.Label).SequenceEqual(PemLabel))
            {
                throw new InvalidDataException(
                    $"'{path}' does not hold a PKCS#8 private key in PEM form.");
            }

            der = new byte[fields.DecodedDataLength];

            // Decoding must finish completely and fill exactly DecodedDataLength bytes; anything
            // else means the Base64 body is malformed.
            if (Base64.DecodeFromUtf8(
                    content.AsSpan(fields.Base64Data),
                    der,
                    out _,
                    out int written,
                    isFinalBlock: true) != OperationStatus.Done ||
                written != der.Length)
            {
                throw new InvalidDataException(
                    $"'{path}' does not hold a PKCS#8 private key in PEM form.");
            }

            return IdentityKey.ImportPkcs8PrivateKey(der);
        }
        catch (CryptographicException ex)
        {
            // Import failures, including a key on another curve, are reported as the same
            // exception type as format errors.
            throw new InvalidDataException($"'{path}' does not hold a P-256 private key.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(content);
            CryptographicOperations.ZeroMemory(der);
        }
    }

    /// <summary>
    /// Writes <paramref name="key"/> unless there already is a file.
    /// </summary>
    /// <returns>Whether <paramref name="key"/> is the one at <paramref name="path"/>.</returns>
    private static bool TryCreate(string path, IdentityKey key)
    {
        byte[] der = key.ExportPkcs8PrivateKey();
        // The buffer is one byte longer than the PEM encoding, leaving room for the trailing
        // newline written below.
        var pem = new byte[PemEncoding.GetEncodedSize(PemLabel.Length, der.Length) + 1];

        try
        {
            if (!PemEncoding.TryWriteUtf8(PemLabel, der, pem, out int written) ||
                written != pem.Length - 1)
            {
                throw new CryptographicException("The key could not be encoded.");
            }

            pem[written] = (byte)'\n';

            // Returns false when a file already exists, which LoadOrCreate treats as having lost
            // the race.
            return AtomicFile.Write(path, pem, overwrite: false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(der);
            CryptographicOperations.ZeroMemory(pem);
        }
    }
}
