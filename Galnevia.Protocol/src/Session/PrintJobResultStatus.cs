/*
 * One-byte print results, from Printed at 0 to Overflow at 4.
 */
namespace Galnevia.Protocol.Session;

public enum PrintJobResultStatus : byte
{
    Printed = 0,
    Failed = 1,
    Cancelled = 2,
    Rejected = 3,
    Overflow = 4
}
