/*
 * One-byte session profile; Work, 0, is the default and Game is 1.
 */
namespace Galnevia.Protocol.Session;

public enum SessionProfile : byte
{
    Work = 0,
    Game = 1,
}
