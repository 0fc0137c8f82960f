/*
 * Carries the settings for opening the shared frame section and the outcome of the attempt. The
 * options are an immutable record set through initializers. The result pairs an optional section
 * with a failure kind, a Win32 error and a message, and Succeeded depends on the section alone.
 */
using System.IO.MemoryMappedFiles;

namespace Galnevia.Host.Platform.Camera;

/// <summary>How the shared section is opened.</summary>
public sealed record VirtualCameraSectionOptions
{
    /// <summary>The Global\ namespace instead of Local\.</summary>
    public bool UseSessionNamespace { get; init; }

    /// <summary>Session id of the writer.</summary>
    public uint? WriterSessionId { get; init; }

    /// <summary>Source of time.</summary>
    public TimeProvider? Clock { get; init; }

    /// <summary>Opens the section for the DirectShow source.</summary>
    public bool ForDirectShow { get; init; } = false;

    /// <summary>SID of the account that reads the section.</summary>
    public string? ReaderSid { get; init; }

    // Seams for the tests.
    internal string? SectionSddl { get; init; }
    internal string? EventSddl { get; init; }
    /// <summary>
    /// Internal and init-only: only this assembly can set these, and only while the options are
    /// being built.
    /// </summary>
    internal Func<string, bool>? AcceptOwner { get; init; }
}

/// <summary>Result of opening the shared section.</summary>
public readonly record struct VirtualCameraSectionOpenResult(
    VirtualCameraSection? Section,
    VirtualCameraSectionFailure Failure,
    int Win32Error,
    string? Message)
{
    /// <summary>True when the section was opened.</summary>
    public bool Succeeded => Section is not null;
}
