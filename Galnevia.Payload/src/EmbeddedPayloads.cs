/*
 * Maps short payload names to manifest resource names and reports or reads those resources from
 * this assembly. Has and Open both resolve names through ResourceNameOf, so an unknown name fails
 * the same way in each.
 */
using System.IO;

namespace Galnevia.Payload;

/// <summary>
/// The optional payloads embedded in the exe as manifest resources, each a zip
/// looked up by a short name.
/// </summary>
public static class EmbeddedPayloads {
    /// <summary>
    /// These constants are the only accepted names, and matching is exact and case-sensitive.
    /// </summary>
    private const string Ffmpeg = "ffmpeg";
    private const string VirtualDisplay = "vdisplay";
    private const string Camera = "camera";
    private const string SignIn = "signin";
    private const string Cable = "cable";
    private const string OpenSsh = "openssh";

    /// <summary>True for a known name whose resource is embedded in this
    /// assembly.</summary>
    public static bool Has(string name)
    {
        var resource = ResourceNameOf(name);
        // GetManifestResourceInfo returns null for a resource the assembly lacks, so presence is
        // checked without opening a stream.
        return resource != null && typeof(EmbeddedPayloads).Assembly.GetManifestResourceInfo(resource) != null;
    }

    /// <summary>A read stream over the embedded resource, or null when it is
    /// not resourced in this build. The caller disposes it.</summary>
    public static Stream Open(string name)
    {
        var resource = ResourceNameOf(name);
        // GetManifestResourceStream also returns null for an absent resource, so null means either
        // an unknown name or a payload not embedded.
        return resource == null ? null : typeof(EmbeddedPayloads).Assembly.GetManifestResourceStream(resource);
    }

    private static string ResourceNameOf(string name)
    {
        // A null or unmatched name reaches the discard arm and yields null.
        return name switch {
            Ffmpeg => "Galnevia.Payload.ffmpeg.zip",
            VirtualDisplay => "Galnevia.Payload.vdisplay.zip",
            Camera => "Galnevia.Payload.camera.zip",
            SignIn => "Galnevia.Payload.signin.zip",
            Cable => "Galnevia.Payload.cable.zip",
            OpenSsh => "Galnevia.Payload.openssh.zip",
            _ => null,
        };
    }
}
