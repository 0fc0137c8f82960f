/*
 * Maps audio capture failures onto microphone failure kinds and carries the details of a failed
 * microphone open: the kind, plus any cable occupancy and cable data the thrower attaches.
 * Classification goes through AudioErrors.Classify, and any kind it doesn't recognise becomes
 * Other.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Host.Platform.Audio.Microphone;

public readonly record struct MicrophoneFailure(MicrophoneFailureKind Kind, string Text);

public sealed class MicrophoneOpenException : Exception
{
    public MicrophoneOpenException(
        MicrophoneFailureKind kind,
        string message,
        Exception? innerException = null,
        CableOccupancy? occupancy = null,
        MicrophoneCable? cable = null,
        MicrophoneCableKind? cableKind = null)
        : base(message, innerException)
    {
        Kind = kind;
        Occupancy = occupancy;
        Cable = cable;
        // An explicit cableKind wins; otherwise the cable's own Kind is used, and the value stays
        // null when both are null.
        CableKind = cableKind ?? cable?.Kind;
    }

    public MicrophoneFailureKind Kind { get; }

    public CableOccupancy? Occupancy { get; }

    public MicrophoneCable? Cable { get; }

    public MicrophoneCableKind? CableKind { get; }
}

public static class MicrophoneErrors
{
    public static MicrophoneFailureKind Classify(Exception error) =>
        AudioErrors.Classify(error) switch
        {
            SoundCaptureFailureKind.ServiceUnavailable => MicrophoneFailureKind.ServiceUnavailable,
            SoundCaptureFailureKind.AccessDenied => MicrophoneFailureKind.AccessDenied,
            SoundCaptureFailureKind.ComponentMissing => MicrophoneFailureKind.ComponentMissing,
            _ => MicrophoneFailureKind.Other,
        };

    public static bool IsDeviceInvalidated(Exception error) =>
        error is COMException { ErrorCode: unchecked((int)0x88890004) };
}
