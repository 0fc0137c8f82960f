/*
 * Records one measurement interval of a stream and derives rates and flags from it; ComputeLimited
 * requires EncoderCallLimited, which in turn requires FreshDemand.
 */
using System;

namespace Galnevia.Host.Runtime;

readonly record struct OpenH264WorkerPeriod(
    byte StreamId,
    double Seconds,
    int Due,
    int Sent,
    int FreshFrames,
    double BusySeconds,
    double EncodeSeconds,
    double SendSeconds,
    double PresentationRate,
    int Width,
    int Height,
    int Rate,
    bool ClientPressure)
{
    public object? PresentationIdentity { get; init; }
    public int PresentationGeneration { get; init; }
    public double FreshRate => FreshFrames / Math.Max(0.001, Seconds);
    public double EncodeMilliseconds => Sent <= 0 ? 0 : EncodeSeconds * 1000 / Sent;
    /// <summary>
    /// For a 1-second interval, this needs at least 20 due frames and at least 60% of sent frames
    /// fresh, such as 6 of 10.
    /// </summary>
    public bool FreshDemand => Due >= Seconds * 20 && Sent > 0 && FreshFrames >= Sent * 0.6;
    public bool EncoderCallLimited =>
        FreshDemand
        && Sent < Due * 0.93
        && BusySeconds >= Seconds * 0.85
        && EncodeSeconds >= Seconds * 0.6
        && SendSeconds < Seconds * 0.15;
    /// <summary>
    /// For example, a presentation rate of 30 and a Rate of 60 give 30 × 0.93 = 27.9, so FreshRate
    /// must stay below that.
    /// </summary>
    public bool ComputeLimited =>
        EncoderCallLimited
        && PresentationRate > 0
        && FreshRate < Math.Min(PresentationRate, Rate) * 0.93;
}
