namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// Packets rather than time, because packets are what the protocol and then the
/// viewer's FIFO can accept or refuse, and the seconds are always derivable.
/// </summary>
public readonly record struct SoundCaptureStatistics(
    long PacketsReceived,
    long PacketsSilent,
    long PacketsPushed,
    long FramesPushed,
    long StreamsOpened,
    long DeviceChanges,
    long PushErrors);
