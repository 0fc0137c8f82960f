/*
 * Reads the SID and the user name of the account running this process as one record, the two
 * things a device name is made of. Current gives null instead of throwing when the token has no
 * user SID or cannot be read, so callers meet one answer: no pair is possible here.
 */
using System.Security.Principal;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// A proof is certified for SID-equals-device-name, and this process is the only thing that knows
/// what its own SID is.
/// </summary>
internal sealed record WindowsAccountOfThisProcess(string Sid, string Name)
{
    /// <summary>
    /// Only the type name is printed, so logging the record never writes out the SID or the account
    /// name.
    /// </summary>
    public override string ToString() => nameof(WindowsAccountOfThisProcess);

    /// <summary>Who is running this process, as both of the things a device name is made of at once.</summary>
    /// <returns>Null where the process has no identity a pair can be for.</returns>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static WindowsAccountOfThisProcess? Current()
    {
        try
        {
            // The using disposes the token handle as soon as the SID has been read.
            using var identity = WindowsIdentity.GetCurrent();

            return identity.User is { } sid ? new(sid.Value, Environment.UserName) : null;
        }
        catch (Exception failure) when (failure is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // The token read was refused. A pair cannot be taken either, which is the same answer,
            // and it is the only one this machine can go on from.
            return null;
        }
    }
}
