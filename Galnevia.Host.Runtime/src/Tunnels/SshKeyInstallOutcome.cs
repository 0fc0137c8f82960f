/*
 * Result of installing an SSH key, separating a duplicate, a refusal and a failure.
 */
namespace Galnevia.Host.Runtime.Tunnels;

public enum SshKeyInstallOutcome
{
    Installed = 0,
    AlreadyThere = 1,
    Refused = 2,
    Failed = 3,
}
