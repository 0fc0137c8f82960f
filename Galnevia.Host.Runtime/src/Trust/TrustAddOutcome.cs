/*
 * Result of adding a trust entry, distinguishing new, already present, full and broken cases.
 */
namespace Galnevia.Host.Runtime.Trust;

public enum TrustAddOutcome
{
    Added = 0,
    AlreadyThere = 1,
    Full = 2,
    Broken = 3,
}
