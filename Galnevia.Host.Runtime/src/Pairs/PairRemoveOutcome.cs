/*
 * Result of removing a pairing, telling a missing entry apart from a failure.
 */
namespace Galnevia.Host.Runtime.Pairs;

public enum PairRemoveOutcome
{
    Removed = 0,
    NotThere = 1,
    Failed = 2,
}
