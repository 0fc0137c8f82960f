/*
 * Enums for video stream health: where a stall sits, how a stall report progresses, which part
 * falls short, and which upscaler is chosen, with Auto first.
 */
namespace Galnevia.Client.Core;

internal enum StallPlace
{
    NoFrames,
    NotWhole,
    NotDecoded,
    NotShown,
    NoKeyframe,
}

internal enum StallTurnKind
{
    Began,
    GoesOn,
    Ended,
}

public enum StreamShortfall
{
    None,
    NoLink,
    StreamSilent,
    NetworkLoss,
    Pc,
    Decoding,
    Display,
    Delivery,
}

public enum VideoUpscaler
{
    Auto,
    Linear,
    Fsr1,
    Nis,
    MetalFx,
    NvidiaVideoSr,
    IntelVideoSr,
    AmfVideoSr,
    VideoToolboxLowLatency,
}
