/*
 * Times GPU work with rotating Direct3D 11 timestamp queries and reads results only once the GPU
 * has them, so measuring never stalls a frame. Begin first drains finished slots in submission
 * order, then opens the next of four slots. End closes that slot and queues it for reading, so
 * results arrive a few frames late. Each Begin must be paired with one End on the same immediate
 * context. Intervals count only when the disjoint query reports a steady clock.
 */
using Galnevia.Client.Core;
using Vortice.Direct3D11;

namespace Galnevia.Client.Rendering;

/// <summary>Measures GPU-side spatial filtering without waiting for the processed frame on the critical path.</summary>
internal sealed class GpuProcessingTimer : IDisposable
{
    readonly ID3D11DeviceContext _context;
    /// <summary>
    /// A ring of four slots; _next is where the next sample starts, _oldest the first one awaiting
    /// readback, _pending how many await it.
    /// </summary>
    readonly Slot[] _slots;
    int _next;
    int _oldest;
    int _pending;
    Slot? _recording;

    /// <summary>The most recent millisecond interval that a disjoint GPU counter has confirmed.</summary>
    internal double? LastMilliseconds { get; private set; }
    /// <summary>
    /// CompletedSamples counts reported intervals, SubmittedSamples every sample begun, including
    /// discarded ones.
    /// </summary>
    internal long CompletedSamples { get; private set; }
    internal long SubmittedSamples { get; private set; }
    /// <summary>
    /// Carries the sample's sequence number and its duration in milliseconds.
    /// </summary>
    internal event Action<long, double>? SampleCompleted;

    internal GpuProcessingTimer(GraphicsInstance graphics)
    {
        _context = graphics.Context;
        var created = new List<Slot>();
        try
        {
            for (var index = 0; index < 4; index++)
                created.Add(new Slot(graphics.Device));
            _slots = created.ToArray();
        }
        catch
        {
            // If any slot fails to create, those already made are disposed before the exception
            // propagates.
            foreach (var slot in created)
                slot.Dispose();
            throw;
        }
    }

    /// <summary>Reads only completed samples and returns whether this frame may be measured.</summary>
    internal bool Begin()
    {
        // Slots are read strictly in submission order; the first one not yet ready stops the loop,
        // since later ones cannot be ready either.
        while (_pending > 0)
        {
            var pending = _slots[_oldest];
            if (!Read(pending.Disjoint, out DisjointData disjoint)
                || !Read(pending.Start, out ulong start)
                || !Read(pending.End, out ulong end))
                break;

            pending.Pending = false;
            _oldest = (_oldest + 1) % _slots.Length;
            _pending--;
            // Disjoint samples, a zero frequency or a reversed pair are dropped silently. Example:
            // 2,500,000 ticks at a frequency of 1,000,000,000 give 2.5 ms.
            if (!pending.Discard && disjoint.Disjoint == 0 && disjoint.Frequency != 0 && end >= start)
            {
                LastMilliseconds = (end - start) * 1000.0 / disjoint.Frequency;
                CompletedSamples++;
                SampleCompleted?.Invoke(pending.Sequence, LastMilliseconds.Value);
            }
        }

        var slot = _slots[_next];
        // All four slots are still in flight, so this frame goes unmeasured rather than waiting.
        if (_pending == _slots.Length)
            return false;
        _next = (_next + 1) % _slots.Length;
        // Sequence numbers start at 1 and rise with every sample begun.
        slot.Sequence = ++SubmittedSamples;
        _recording = slot;
        // The disjoint query brackets the whole interval; the start timestamp is taken inside it.
        _context.Begin(slot.Disjoint);
        _context.End(slot.Start);
        return true;
    }

    /// <summary>A sample that is not kept is still read back but never reported.</summary>
    internal void End(bool keepSample = true)
    {
        // Does nothing when Begin declined the sample or was not called.
        if (_recording is not { } slot)
            return;
        // The end timestamp is issued before the disjoint query closes, so both timestamps lie
        // inside its interval.
        _context.End(slot.End);
        _context.End(slot.Disjoint);
        slot.Pending = true;
        _pending++;
        slot.Discard = !keepSample;
        _recording = null;
    }

    unsafe bool Read<T>(ID3D11Query query, out T value) where T : unmanaged
    {
        value = default;
        fixed (T* pointer = &value)
        {
            // DoNotFlush keeps the read from forcing queued work to the GPU; a failure code
            // throws, and code 0 means the data was ready, while a not-ready result returns false.
            var result = _context.GetData(query, (nint)pointer, (uint)sizeof(T), AsyncGetDataFlags.DoNotFlush);
            result.CheckError();
            return result.Code == 0;
        }
    }

    /// <summary>
    /// Laid out to match the data a timestamp-disjoint query returns: a 64-bit tick frequency
    /// followed by a 32-bit flag.
    /// </summary>
    struct DisjointData { internal ulong Frequency; internal int Disjoint; }

    public void Dispose()
    {
        SampleCompleted = null;
        foreach (var slot in _slots)
            slot.Dispose();
    }

    sealed class Slot : IDisposable
    {
        internal readonly ID3D11Query Disjoint;
        internal readonly ID3D11Query Start, End;
        internal bool Pending;
        internal bool Discard;
        internal long Sequence;

        internal Slot(ID3D11Device device)
        {
            try
            {
                // On failure, the queries already created are disposed and the exception rethrown.
                Disjoint = device.CreateQuery(new(QueryType.TimestampDisjoint));
                Start = device.CreateQuery(new(QueryType.Timestamp));
                End = device.CreateQuery(new(QueryType.Timestamp));
            }
            catch
            {
                End?.Dispose();
                Start?.Dispose();
                Disjoint?.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            End.Dispose();
            Start.Dispose();
            Disjoint.Dispose();
        }
    }
}
