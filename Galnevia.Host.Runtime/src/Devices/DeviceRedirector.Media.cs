/*
 * Routes the media a client sends for its redirected devices: an audio packet to the microphone
 * and a video chunk to the camera whose redirect id its header carries as the stream id. Only a
 * live relay published in the scope's Media table takes it; anything else is counted and dropped.
 */
using Galnevia.Protocol;

namespace Galnevia.Host.Runtime.Devices;

public sealed partial class DeviceRedirector
{
    /// <summary>Where the stream id, which is the redirect id, sits in both headers: after the type byte.</summary>
    private const int MediaStreamIdOffset = 1;

    public void OnAudioPacket(SessionId sessionId, ReadOnlySpan<byte> message)
    {
        if (CurrentScope(sessionId) is not { } scope)
            return;
        // The relay parses the header itself; a message too short to name a device is malformed.
        if (message.Length <= MediaStreamIdOffset)
        {
            DeviceCounters.Add(ref Counters.MicMalformed);
            return;
        }
        if (Volatile.Read(ref scope.Media[message[MediaStreamIdOffset]]) is MicrophoneRelay microphone)
            microphone.Enqueue(message, HostClock.NowMicros);
        else
            DeviceCounters.Add(ref Counters.MicDroppedUnknown);
    }

    public void OnVideoChunk(SessionId sessionId, ReadOnlySpan<byte> message)
    {
        if (CurrentScope(sessionId) is not { } scope)
            return;
        if (message.Length <= MediaStreamIdOffset)
        {
            DeviceCounters.Add(ref Counters.CamChunksMalformed);
            return;
        }
        if (Volatile.Read(ref scope.Media[message[MediaStreamIdOffset]]) is CameraRelay camera)
            camera.Enqueue(message, HostClock.NowMicros);
        else
            DeviceCounters.Add(ref Counters.CamChunksDroppedUnknown);
    }
}
