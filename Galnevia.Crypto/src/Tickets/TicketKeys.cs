/*
 * Collects ticket public keys from the assembly's AssemblyMetadata attributes, keeping values
 * under the two ticket key names that IdentityPublicKey.TryParse accepts; BuiltIn runs this once
 * for this assembly.
 */
using System.Reflection;

namespace Galnevia.Crypto.Tickets;

/// <summary>
/// The public keys of the tickets a build accepts: a key in use and the key after it, read from
/// the metadata of the assembly.
/// </summary>
public static class TicketKeys
{
    /// <summary>Reads the keys a build defines in its assembly metadata, in order.</summary>
    internal static IReadOnlyList<IdentityPublicKey> Read(Assembly assembly)
    {
        var keys = new List<IdentityPublicKey>();

        foreach (var attribute in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            // A value that fails to parse is skipped, so a malformed key leaves the list shorter
            // instead of throwing.
            if ((attribute.Key is "GalneviaTicketKey" or "GalneviaTicketKeyNext") &&
                IdentityPublicKey.TryParse(attribute.Value, out var key))
            {
                keys.Add(key);
            }
        }

        return keys;
    }

    /// <summary>The keys this build accepts tickets signed with.</summary>
    public static IReadOnlyList<IdentityPublicKey> BuiltIn { get; } = Read(typeof(TicketKeys).Assembly);
}
