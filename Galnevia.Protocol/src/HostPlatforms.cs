/*
 * The platform names a host reports to the signalling server and the server lists it under: an
 * operating system and a processor, such as "windows-x64". A name is taken in any case and with
 * surrounding spaces, and given back in lower case.
 */
namespace Galnevia.Protocol;

/// <summary>The platforms a host reports itself as.</summary>
public static class HostPlatforms
{
    /// <summary>The names the server knows a host by.</summary>
    private static readonly string[] Known = ["windows-x64", "windows-arm64", "mac-arm64", "mac-x64"];

    /// <summary>The known name the text stands for, or false for a platform that is not one.</summary>
    public static bool TryNormalize(string? platform, out string? normalized)
    {
        var name = platform?.Trim().ToLowerInvariant();
        normalized = Known.Contains(name) ? name : null;
        return normalized is not null;
    }
}
