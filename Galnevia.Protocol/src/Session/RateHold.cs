/*
 * One-byte rate hold codes; None, 0, is the default.
 */
namespace Galnevia.Protocol.Session;

public enum RateHold : byte
{
    None = 0,

    ThisPc = 1,

    ClientDecoder = 2,
}
