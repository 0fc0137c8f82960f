using System.Collections.Concurrent;
using Galnevia.Audio;
using Galnevia.Audio.Playout;
using Galnevia.Media;
using Galnevia.Protocol;
using Galnevia.Transport;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>Counts a microphone keeps about the audio it receives and plays out: packets
/// queued and pushed, those dropped while paused, for an unknown source, on overflow or
/// over the rate limit, the malformed ones, and the playout buffer's own figures.</summary>
public readonly record struct MicrophoneStatistics(
    long PacketsQueued, long DroppedPaused, long DroppedUnknown,
    long DroppedOverflow, long Malformed, long PacketsPushed,
    long DroppedRate, AudioJitterBufferStatistics? Playout);

/// <summary>Counts a speaker keeps about its own sending: frames encoded, packets sent and
/// not sent, discontinuities in the capture, frames and samples dropped while paused, and
/// audio the encoder could not be handed.</summary>
public readonly record struct SpeakerStatistics(
    long FramesEncoded, long PacketsSent, long Discontinuities,
    long FramesDroppedPaused, long SamplesDroppedPaused, long PacketsNotSent,
    long EncodeFailures);

/// <summary>Counts a camera keeps about the pictures it receives: chunks queued, dropped,
/// malformed or refused, frames assembled, skipped, decoded and presented, decode failures,
/// keyframe requests, refused pictures and streams, and the use boundaries it acted on.</summary>
public readonly record struct CameraStatistics(
    long ChunksQueued, long ChunksDroppedPaused, long ChunksDroppedUnknown,
    long ChunksDroppedOverflow, long ChunksMalformed, long ChunksRefused,
    long FramesAssembled, long FramesSkipped, long FramesDecoded, long FramesPresented,
    long FramesDroppedPaused, long DecodeFailures, long PicturesRefused,
    long KeyframeRequests, long PausedCards, long FramesRateLimited, long StreamsRefused,
    long UsesBegun = 0, long UsesEnded = 0, long ChunksDroppedUnused = 0);
