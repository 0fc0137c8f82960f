/*
 * Token persistence: a protector that wraps and unwraps secret bytes, a store that loads, saves
 * and deletes tokens, and the statuses a load can return.
 */
namespace Galnevia.Client.Core;

public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedData);
}

public interface ITokenStore
{
    TokenLoadResult Load();
    void Save(OidcTokens tokens);
    void Delete();
}

public enum TokenLoadStatus
{
    Loaded,
    Missing,
    Unreadable,
    OtherIdentity,
}
