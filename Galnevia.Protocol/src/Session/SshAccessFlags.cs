/*
 * One-byte SSH access flags; a key installed with password sign-in is 3.
 */
namespace Galnevia.Protocol.Session;

[Flags]
public enum SshAccessFlags : byte
{
    None = 0b0000_0000,

    KeyInstalled = 0b0000_0001,

    PasswordSignIn = 0b0000_0010
}
