/*
 * One-byte session mode; Hidden, 0, is the default.
 */
namespace Galnevia.Protocol.Session;

public enum SessionMode : byte
{
    Hidden = 0,
    Open = 1
}
