/*
 * Hyphenated lowercase codes for the three kinds of vault item: SSH keys, Windows logins and PC
 * links.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>The kinds of item the vault holds.</summary>
public static class VaultKinds
{
    public const string SshKey = "ssh-key";
    public const string WindowsLogin = "windows-login";
    public const string PcLinks = "pc-links";
}
