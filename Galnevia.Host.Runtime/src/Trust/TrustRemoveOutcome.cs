/*
 * Result of removing a trust entry, telling a missing entry apart from a failure.
 */
namespace Galnevia.Host.Runtime.Trust;

public enum TrustRemoveOutcome
{
    Removed = 0,
    NotThere = 1,
    Failed = 2,
}
