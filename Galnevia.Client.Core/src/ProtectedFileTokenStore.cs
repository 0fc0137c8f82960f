/*
 * Keeps one sign-in's tokens in a single file of the state folder, sealed by an ISecretProtector
 * and written whole or not at all. The file names the identity service and client id it was
 * issued by, so tokens of another service read as OtherIdentity and are never handed out. A file
 * that is not there reads as Missing; one that cannot be read, opened or parsed as Unreadable.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Galnevia.Crypto;

namespace Galnevia.Client.Core;

/// <summary>The sign-in of one identity service, sealed in a file only this user may read.</summary>
public sealed class ProtectedFileTokenStore : ITokenStore
{
    /// <summary>The file's usual name in the state folder.</summary>
    public const string DefaultFileName = "signin.bin";

    /// <summary>What the sealing is bound to.</summary>
    public const string Purpose = "Galnevia.SignIn.v1";

    private const int MaxFileBytes = 256 * 1024;

    private readonly ISecretProtector _protector;
    private readonly string _identity;

    /// <param name="path">The token file.</param>
    /// <param name="settings">The identity service the tokens come from.</param>
    /// <param name="protector">The sealing; null uses the per-user protection of the file's folder.</param>
    public ProtectedFileTokenStore(string path, OidcSettings settings, ISecretProtector? protector = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(settings);
        FilePath = Path.GetFullPath(path);
        _identity = settings.Issuer + " " + settings.ClientId;
        _protector = protector ?? SecretProtectors.For(Purpose, Path.GetDirectoryName(FilePath) ?? string.Empty);
    }

    /// <summary>Where the tokens are kept.</summary>
    public string FilePath { get; }

    public TokenLoadResult Load()
    {
        byte[] sealedBytes;
        try
        {
            sealedBytes = AtomicFile.Read(FilePath, MaxFileBytes);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return new TokenLoadResult(TokenLoadStatus.Missing, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new TokenLoadResult(TokenLoadStatus.Unreadable, null);
        }

        byte[]? plain = null;
        try
        {
            plain = _protector.Unprotect(sealedBytes);
            var stored = JsonSerializer.Deserialize<StoredTokens>(plain);
            if (stored is null || string.IsNullOrEmpty(stored.AccessToken))
                return new TokenLoadResult(TokenLoadStatus.Unreadable, null);
            if (!string.Equals(stored.Identity, _identity, StringComparison.Ordinal))
                return new TokenLoadResult(TokenLoadStatus.OtherIdentity, null);
            return new TokenLoadResult(TokenLoadStatus.Loaded, new OidcTokens(stored.AccessToken,
                stored.ExpiresAt, stored.RefreshToken, stored.IdToken, stored.Scope));
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return new TokenLoadResult(TokenLoadStatus.Unreadable, null);
        }
        finally
        {
            if (plain is not null)
                CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Save(OidcTokens tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        var plain = JsonSerializer.SerializeToUtf8Bytes(new StoredTokens
        {
            Identity = _identity,
            AccessToken = tokens.AccessToken,
            ExpiresAt = tokens.AccessTokenExpiresAt,
            RefreshToken = tokens.RefreshToken,
            IdToken = tokens.IdToken,
            Scope = tokens.Scope,
        });
        try
        {
            var sealedBytes = _protector.Protect(plain);
            if (Path.GetDirectoryName(FilePath) is { Length: > 0 } folder)
                ClientPaths.CreateDirectory(folder);
            AtomicFile.Write(FilePath, sealedBytes, overwrite: true, ownerOnly: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Delete()
    {
        // A file that is not there is already deleted.
        File.Delete(FilePath);
    }

    private sealed class StoredTokens
    {
        public string Identity { get; set; } = string.Empty;
        public string AccessToken { get; set; } = string.Empty;
        public DateTimeOffset ExpiresAt { get; set; }
        public string? RefreshToken { get; set; }
        public string? IdToken { get; set; }
        public string? Scope { get; set; }
    }
}
