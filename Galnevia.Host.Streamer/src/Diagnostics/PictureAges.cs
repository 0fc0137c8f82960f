/*
 * Keeps, for each stream id, the last frame count seen and the tick when that count last changed.
 * Each Update call reports every stream's age as the seconds since that change. The ages depend on
 * the state left by earlier calls.
 */
using Galnevia.Host.Runtime.Supervisor;

namespace Galnevia.Host.Streamer.Diagnostics;

// How old each stream's picture is, judged by whether its frame count still moves between reads.
internal sealed class PictureAges
{
    private readonly Dictionary<byte, (long Frames, long At)> _seen = new();

    public IReadOnlyList<StreamPictureAge> Update(IEnumerable<(byte Id, long Frames)> streams, long now)
    {
        var ages = new List<StreamPictureAge>();
        foreach (var (id, frames) in streams)
        {
            // Any change in the count resets the clock, including a drop in the count. A stream
            // that has not been seen before starts at age 0.
            if (!_seen.TryGetValue(id, out var previous) || previous.Frames != frames)
            {
                previous = (frames, now);
                _seen[id] = previous;
            }

            // Ticks are in milliseconds. If the count stayed at 10 from tick 5000 to tick 7500,
            // the age is 2.5 seconds.
            ages.Add(new StreamPictureAge(id, (now - previous.At) / 1000.0));
        }

        // A stream that has gone drops out of the read. Its clock goes with it.
        foreach (var gone in _seen.Keys.Where(id => !ages.Exists(a => a.StreamId == id)).ToArray())
        {
            // If a removed stream comes back later, its age restarts from 0.
            _seen.Remove(gone);
        }

        return ages;
    }
}
