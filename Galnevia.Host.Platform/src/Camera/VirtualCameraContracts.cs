/*
 * The kinds, outcomes and reports of the virtual camera: which way frames reach the programs, what
 * opening the camera came to, what the registrations and the source file were found to be, and the
 * device interface the controller's thread drives. MediaFoundationVirtualCameraDevice and
 * DirectShowCameraDevice are its two sides.
 */
namespace Galnevia.Host.Platform.Camera;

/// <summary>How frames are carried from this host to the programs that read the camera.</summary>
public enum VirtualCameraKind
{
    /// <summary>A Media Foundation virtual camera whose source reads the shared section.</summary>
    MediaFoundation,

    /// <summary>A DirectShow filter that programs load, which reads the shared section.</summary>
    DirectShow,
}

/// <summary>What opening the camera came to.</summary>
public enum VirtualCameraOutcome
{
    Ok,
    AccessDenied,

    /// <summary>The source or the filter is not registered, or its file is missing.</summary>
    SourceNotRegistered,

    /// <summary>The Frame Server or the RPC behind it is not there.</summary>
    ServiceUnavailable,

    /// <summary>This Windows has no virtual cameras.</summary>
    UnsupportedSystem,

    Failed,
}

/// <summary>Where the machine-wide registration of the source stands.</summary>
public enum VirtualCameraRegistrationState
{
    NotRegistered,

    /// <summary>The class is there, but its path or threading model is not.</summary>
    Incomplete,

    /// <summary>The registration names a file that does not exist.</summary>
    FileMissing,

    Registered,
}

/// <summary>Whether the Local Service account, which the camera service runs as, can read the source file.</summary>
public enum LocalServiceAccess
{
    Unknown,
    Yes,
    No,
}

/// <summary>Who can replace a file that programs load.</summary>
public enum SourceFileProtection
{
    /// <summary>It could not be judged.</summary>
    Unknown,

    /// <summary>Only trusted accounts can write it or a folder above it.</summary>
    Protected,

    /// <summary>An ordinary account can write, replace or remove it.</summary>
    Replaceable,
}

/// <summary>Why the shared section could not be opened.</summary>
public enum VirtualCameraSectionFailure
{
    None,
    AccessDenied,

    /// <summary>A section of that name is owned by an account the writer does not accept.</summary>
    ForeignOwner,

    Failed,
}

/// <summary>One service the camera platform needs: its state and start type, in words.</summary>
public sealed record CameraServiceState(string Name, string State, string StartType)
{
    public override string ToString() => $"{Name}: {State}, start {StartType}";
}

/// <summary>What one registry view says about the DirectShow filter.</summary>
/// <param name="IsUsable">Whether programs reading this view find a filter that can be trusted.</param>
/// <param name="Path">The file the view registers, when it names one.</param>
/// <param name="Detail">The first reason it is not usable, or where it is registered.</param>
public sealed record DirectShowViewReport(bool IsUsable, string? Path, string Detail);

/// <summary>The DirectShow filter as the 64-bit and the 32-bit view of the registry have it.</summary>
public sealed record DirectShowRegistrationReport(DirectShowViewReport Native, DirectShowViewReport Wow64)
{
    /// <summary>Usable only when both views are: 64-bit and 32-bit programs both read the camera.</summary>
    public bool IsUsable => Native.IsUsable && Wow64.IsUsable;

    /// <summary>Both views in words.</summary>
    public string Detail => $"64-bit: {Native.Detail}; 32-bit: {Wow64.Detail}";
}

/// <summary>The steps the controller's device thread takes, each answered with an HRESULT.</summary>
internal interface IVirtualCameraDevice : IDisposable
{
    /// <summary>A failure that makes starting pointless, found before anything is created; null when there is none.</summary>
    VirtualCameraStartResult? Precheck();

    int Startup();

    int Create(string friendlyName, string sourceClassId);

    int Start();

    int Remove();

    int Shutdown();
}
