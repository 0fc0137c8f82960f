/*
 * One-byte keyboard platform codes: MacOS is 1 and Windows is 2.
 */
namespace Galnevia.Protocol.Session;

public enum KeyboardPlatform : byte
{
    MacOS = 1,
    Windows = 2,
}
