/*
 * Result of removing an SSH key, separating a missing key, a refusal and a failure.
 */
namespace Galnevia.Host.Runtime.Tunnels;

public enum SshKeyRemoveOutcome
{
    Removed = 0,
    NotThere = 1,
    Refused = 2,
    Failed = 3,
}
