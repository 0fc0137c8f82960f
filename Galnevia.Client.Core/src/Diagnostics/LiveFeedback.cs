/*
 * Pairs a reading with its sample time and returns it only while its shared epoch stays valid and
 * at most 2.5 s have passed. Clearing the epoch invalidates every sample that shares it.
 */
using Galnevia.Audio;

namespace Galnevia.Client.Core.Diagnostics;

/// <summary>Freshly produced feedback that expires when not republished.</summary>
public sealed class LiveSample<T> where T : class
{
    internal const long LifetimeMicros = 2_500_000;
    readonly LiveEpoch _epoch;
    readonly T _reading;

    internal LiveSample(LiveEpoch epoch, long sampledAtMicros, T reading)
    {
        _epoch = epoch;
        SampledAtMicros = sampledAtMicros;
        _reading = reading;
    }

    public long SampledAtMicros { get; }

    /// <summary>The reading while it is still fresh, otherwise <see langword="null"/>.</summary>
    public T? Current => At(AudioClock.NowMicros());

    /// <summary>
    /// Sampled at 1,000,000, the reading is still returned at 3,500,000 and is null from 3,500,001.
    /// </summary>
    internal T? At(long now) =>
        _epoch.Valid
            && now >= SampledAtMicros
            && now - SampledAtMicros <= LifetimeMicros
            ? _reading : null;
}

internal sealed class LiveEpoch
{
    /// <summary>
    /// Volatile so other threads see invalidation promptly.
    /// </summary>
    public volatile bool Valid = true;
}
