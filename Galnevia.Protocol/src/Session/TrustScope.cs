/*
 * One-byte trust scope; Device is 0 and the default, and Account is 1.
 */
namespace Galnevia.Protocol.Session;

public enum TrustScope : byte
{
    Device = 0,

    Account = 1,
}
