/*
 * One-byte keyboard layout results numbered 1 to 4, with Failed last.
 */
namespace Galnevia.Protocol.Session;

public enum KeyboardLayoutResult : byte
{
    Copy = 1,
    Identical = 2,
    Similar = 3,
    Failed = 4
}
