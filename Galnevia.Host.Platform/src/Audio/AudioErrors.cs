using System;
using System.Runtime.InteropServices;
using static Galnevia.Host.Platform.Audio.SoundCaptureFailureKind;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// Recognises the HRESULTs the audio engine comes back with when the thing holding it no longer deserves
/// holding it — and therefore that the right response to them is to let go, not to keep going.
///
/// <para>
/// <see cref="IsStale"/> names the errors that prove the handle is stale: the service or the
/// server behind the stream is gone. <see cref="Classify"/> and <see cref="ClassifyHResult"/> sort
/// a failure into a <see cref="SoundCaptureFailureKind"/>.
/// </para>
/// </summary>
public static class AudioErrors
{
    /// <summary><c>AUDCLNT_E_SERVICE_NOT_RUNNING</c> (0x88890010): the Windows Audio service is not running.</summary>
    public const int ServiceNotRunning = unchecked((int)0x88890010);

    /// <summary>
    /// <c>AUDCLNT_E_DEVICE_INVALIDATED</c> (0x88890004): the device went away mid-stream.
    /// </summary>
    public const int DeviceInvalidated = unchecked((int)0x88890004);

    /// <summary>
    /// <c>AUDCLNT_E_DEVICE_IN_USE</c> (0x8889000A): the endpoint is held by another client.
    /// </summary>
    public const int DeviceInUse = unchecked((int)0x8889000A);

    /// <summary><c>E_ACCESSDENIED</c> (0x80070005).</summary>
    public const int AccessDenied = unchecked((int)0x80070005);

    /// <summary>
    /// 0x80040111: the class is not available.
    /// </summary>
    public const int ClassNotAvailable = unchecked((int)0x80040111);

    /// <summary>
    /// <c>REGDB_E_CLASSNOTREG</c> (0x80040154): the class is not registered.
    /// </summary>
    public const int ClassNotRegistered = unchecked((int)0x80040154);

    /// <summary>
    /// <c>RPC_E_DISCONNECTED</c> (0x80010108): the server disconnected.
    /// </summary>
    public const int RpcDisconnected = unchecked((int)0x80010108);

    /// <summary>
    /// <c>RPC_S_SERVER_UNAVAILABLE</c> (0x800706BA): the server is unavailable.
    /// </summary>
    public const int RpcServerUnavailable = unchecked((int)0x800706BA);

    /// <summary>Whether the capture loop treats a failure of this shape as a stale device instead of a crash.</summary>
    public static bool IsStale(Exception error)
        => error is COMException com && com.ErrorCode is RpcDisconnected or RpcServerUnavailable or ServiceNotRunning;

    /// <summary>Which failure kind an exception belongs to (see <see cref="SoundCaptureFailureKind"/>).</summary>
    public static SoundCaptureFailureKind Classify(Exception error) => error switch
    {
        COMException com => ClassifyHResult(com.ErrorCode),

        // An access-denied that is NOT a COM error.
        UnauthorizedAccessException => SoundCaptureFailureKind.AccessDenied,

        // A native component or entry point that is not there.
        DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException => ComponentMissing,
        _ => Unknown,
    };

    /// <summary>
    /// Which failure kind a bare HRESULT belongs to.
    /// </summary>
    public static SoundCaptureFailureKind ClassifyHResult(int hresult) => hresult switch
    {
        // The services that provide sound are down or disconnected.
        ServiceNotRunning or RpcDisconnected or RpcServerUnavailable => ServiceUnavailable,
        AccessDenied => SoundCaptureFailureKind.AccessDenied,
        ClassNotAvailable or ClassNotRegistered => ComponentMissing,
        _ => Unknown,
    };
}
