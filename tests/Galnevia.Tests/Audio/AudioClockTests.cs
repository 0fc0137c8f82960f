/*
 * Checks that two readings of the audio clock taken 20 ms apart differ by between 15 ms and 2 s,
 * in microseconds.
 */
using Galnevia.Audio;

namespace Galnevia.Tests.Audio;

public class AudioClockTests
{
    [Fact]
    public void NowMicrosNeverGoesBackAndFollowsRealTime()
    {
        long first = AudioClock.NowMicros();
        Thread.Sleep(20);
        long second = AudioClock.NowMicros();
        Assert.InRange(second - first, 15_000, 2_000_000);
    }
}
