/*
 * Finds a local Windows account of this PC by its user name, with its SID and the PC's name as its
 * domain. An account Windows cannot place, and every account off Windows, is not found.
 */
using System.Security.Principal;
using Galnevia.Host.Core;

namespace Galnevia.Host.Runtime.Trust;

/// <summary>The local Windows accounts of this PC.</summary>
public static class LocalWindowsAccounts
{
    /// <summary>
    /// The local account of that user name, or null where Windows has none by the name.
    /// </summary>
    public static WindowsAccount? Find(string name)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(name))
            return null;

        try
        {
            var account = new NTAccount(Environment.MachineName, name);
            var sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
            return new WindowsAccount(name, sid.Value, Environment.MachineName);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
