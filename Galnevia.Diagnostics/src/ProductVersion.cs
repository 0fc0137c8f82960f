/*
 * Gives an assembly's product version as a string, preferring its informational version and
 * falling back to its numeric version.
 */
using System;
using System.Reflection;

namespace Galnevia.Diagnostics;

public static class ProductVersion
{
    /// <summary>
    /// The product version: the informational version without its part from
    /// the first + on, or, for an assembly without one, the first three numbers
    /// of the assembly version.
    /// </summary>
    public static string Of(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            // "1.4.2+abc" gives "1.4.2"; with no + or a + in first place the whole string is
            // returned.
            return plus > 0 ? informational[..plus] : informational!;
        }
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
