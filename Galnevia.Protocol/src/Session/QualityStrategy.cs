/*
 * One-byte quality strategy; Auto, 0, is the default.
 */
namespace Galnevia.Protocol.Session;

public enum QualityStrategy : byte
{
    /// <summary>The host decides.</summary>
    Auto = 0,

    Low = 1,

    High = 2
}
