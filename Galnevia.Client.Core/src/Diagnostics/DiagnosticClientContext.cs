/*
 * Holds one diagnostic run's context as a positional record whose init-only milestones start at
 * zero, so recording a milestone means making a copy with that timestamp set.
 */
namespace Galnevia.Client.Core.Diagnostics;

using System;
using System.Collections.Generic;
using Galnevia.Protocol.Session;

// Everything the streaming client knows about the diagnostic run except
// the streams: the pair it belongs to, the directory it wrote into, the
// monitors the host accepted, and when each client-side and host-side
// milestone happened. Morphs instead of mutating, so a thread that
// reaches a sampler never sees a half-built context.
internal sealed record DiagnosticClientContext(
    Guid PairId,
    string Directory,
    long ClockOriginMicros,
    DateTimeOffset StartedUtc,
    IReadOnlyList<StartedMonitor> Monitors,
    TimeSpan Duration)
{
    // Zero until the lifecycle has run that far.
    public long PrepareSentMicros { get; init; }

    /// <summary>
    /// Like every milestone here, this stays at the default zero when an initializer omits it, so
    /// zero reads as not yet reached.
    /// </summary>
    public long ReadyReceivedMicros { get; init; }

    public long HostReadyMicros { get; init; }

    public long HostRecordingMicros { get; init; }

    public long RecordingReceivedMicros { get; init; }

    /// <summary>
    /// Defaults to false when no initializer sets it.
    /// </summary>
    public bool SystemAudio { get; init; }

    // Null until set by whoever builds the context.
    public Func<long> Clock { get; init; }
}
