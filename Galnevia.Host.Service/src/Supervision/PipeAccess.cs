/*
 * Builds one pipe ACL that grants full control to LocalSystem and to the running account, with an
 * explicit deny for network logons, for both pipe ends to use.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// The control pipe's ACL, shared by both ends so the server and its client reject exactly the same
/// things.
/// </summary>
public static class PipeAccess
{
    /// <summary>
    /// The local system and the current process's user get full control; network sources cannot
    /// connect at all, whatever else matches.
    /// </summary>
    public static PipeSecurity CreateSecurity()
    {
        var security = new PipeSecurity();
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        security.AddAccessRule(new PipeAccessRule(
            system, PipeAccessRights.FullControl, AccessControlType.Allow));

        using (var current = WindowsIdentity.GetCurrent())
        {
            var user = current.User;
            // Skips a duplicate rule when the service already runs as LocalSystem, and adds
            // nothing when the token carries no user SID.
            if (user is not null && !user.Equals(system))
            {
                security.AddAccessRule(new PipeAccessRule(
                    user, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
        }

        // Deny entries are ordered before allows, so a network logon is refused even when it also
        // matches the system or user rule.
        var network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
        security.AddAccessRule(new PipeAccessRule(
            network, PipeAccessRights.FullControl, AccessControlType.Deny));
        return security;
    }
}
