/*
 * One-byte end status of a print job; Complete, 0, is the default.
 */
namespace Galnevia.Protocol.Session;

public enum PrintJobEndStatus : byte
{
    Complete = 0,
    AbortedByHost = 1,
    SpoolerError = 2
}
