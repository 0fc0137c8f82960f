/*
 * One-byte outcome of a monitor selection, numbered 1 to 6.
 */
namespace Galnevia.Protocol.Session;

public enum MonitorSelectionStatus : byte
{
    Changed = 1,
    Restored = 2,
    Unchanged = 3,
    Refused = 4,
    Busy = 5,
    Stale = 6,
}
