/*
 * One-byte trust outcomes, from Done at 0 to Full at 6.
 */
namespace Galnevia.Protocol.Session;

public enum TrustStatus : byte
{
    Done = 0,
    Off = 1,
    NotFound = 2,
    Failed = 3,
    NobodySignedIn = 4,
    UserChanged = 5,
    Full = 6,
}
