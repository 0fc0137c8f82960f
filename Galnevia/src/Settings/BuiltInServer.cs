/*
 * Reads a server address that a build may carry in its assembly metadata and keeps the normalized
 * result in Url, computed once when the type initializes. An address that is missing or fails to
 * normalize becomes an empty string, so callers check Url for emptiness rather than for null.
 */
using System.Reflection;

namespace Galnevia.Client.Settings;

/// <summary>The server this client builds dedicate itself to, read once: each branch has its own address.</summary>
internal static class BuiltInServer
{
    /// <summary>The metadata key the build may carry, set by the dedicated build with AssemblyMetadata.</summary>
    public const string MetadataKey = "GalneviaServerUrl";

    /// <summary>The dedicated address of the assembly given, normalized, or empty when there is none.</summary>
    internal static string Read(Assembly assembly)
    {
        // Only the first entry with this key counts, and any later duplicates are ignored.
        foreach (AssemblyMetadataAttribute meta in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (meta.Key == MetadataKey)
            {
                return Normalize(meta.Value);
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// The dedicated address in its own form: normalized, and without the slash at the end.
    /// </summary>
    internal static string Normalize(string? text)
    {
        if (!UI.SignInValidation.TryNormalizeServerUrl(text, out Uri? normalized) || normalized is null)
        {
            return string.Empty;
        }
        // Uri.ToString ends a bare host with a slash, and the trim removes it.
        return normalized.ToString().TrimEnd('/');
    }

    /// <summary>The address of a dedicated build, or Empty for a normal one.</summary>
    public static string Url { get; } = Read(typeof(BuiltInServer).Assembly);
}
