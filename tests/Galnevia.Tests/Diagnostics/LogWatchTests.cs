using Galnevia.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Galnevia.Tests.Diagnostics;

/// <summary>What the in-memory loggers keep: the recent ring, the failure-driven collection plan, the hourly digest.</summary>
public sealed class LogWatchTests
{
    readonly ManualClock _clock = new();

    [Fact]
    public void TheRingKeepsTheNewestLinesScrubbedAndTellsOfFailures()
    {
        var ring = new RecentLogBuffer(capacity: 3, clock: _clock);
        var failures = new List<(LogLevel, string)>();
        ring.FailureLogged += (level, category) => failures.Add((level, category));
        ring.FailureLogged += (_, _) => throw new InvalidOperationException("a handler that fails");
        var logger = ring.CreateLogger("Galnevia.Host.Hub");

        logger.LogDebug("below the minimum");
        for (var i = 1; i <= 4; i++) logger.LogInformation("line {Number}", i);
        logger.LogError(new IOException("gone"), "token=abcdefgh");

        Assert.Equal(["12:00:00.000 INF Hub: line 3", "12:00:00.000 INF Hub: line 4", "12:00:00.000 ERR Hub: token=~ | System.IO.IOException: gone"],
            ring.Snapshot());
        Assert.Equal([(LogLevel.Error, "Hub")], failures);
    }

    [Fact]
    public void AFailureOfTheDiagnosticsPlansACollectionAndAFollowUpOncePerBurst()
    {
        var ring = new RecentLogBuffer(clock: _clock);
        var collected = new List<(string, TimeSpan)>();
        var start = _clock.GetUtcNow();
        using var journal = new FailureLogJournal(ring, reason => collected.Add((reason, _clock.GetUtcNow() - start)), () => true, _clock);

        ring.CreateLogger("Galnevia.Client.SessionView").LogError("not ours");
        _clock.Advance(TimeSpan.FromMinutes(1));
        Assert.Empty(collected);

        start = _clock.GetUtcNow();
        ring.CreateLogger("Galnevia.Diagnostics.ReportSender").LogWarning("refused");
        _clock.Advance(TimeSpan.FromSeconds(1));
        ring.CreateLogger("Galnevia.Diagnostics.LogJournal").LogError("again, in the burst");
        _clock.Advance(TimeSpan.FromMinutes(4));
        Assert.Equal([("failure", TimeSpan.FromSeconds(2)), ("failure-followup", TimeSpan.FromSeconds(32))], collected);

        // Still within five minutes of the failure that planned: nothing new.
        ring.CreateLogger("Diagnostics").LogError("late");
        _clock.Advance(TimeSpan.FromMinutes(1));
        Assert.Equal(2, collected.Count);
        ring.CreateLogger("Diagnostics").LogError("past the burst");
        _clock.Advance(TimeSpan.FromSeconds(2));
        Assert.Equal(3, collected.Count);
    }

    [Fact]
    public void WithTelemetryOffAPlannedCollectionResolvesToNothing()
    {
        var ring = new RecentLogBuffer(clock: _clock);
        var enabled = true;
        var collected = 0;
        using var journal = new FailureLogJournal(ring, _ => collected++, () => enabled, _clock);

        ring.CreateLogger("HttpReportTransport").LogWarning("server gone");
        enabled = false;
        _clock.Advance(TimeSpan.FromMinutes(1));

        Assert.Equal(0, collected);
    }

    [Fact]
    public void TheDigestGroupsByTheShapeOfAMessageOverTheLastHour()
    {
        var digest = new LogDigest(_clock);
        var logger = digest.CreateLogger("Galnevia.Host.Service.Supervisor");

        logger.LogInformation("not digested");
        logger.LogWarning("The streamer exited with code {Code}", 5);
        _clock.Advance(TimeSpan.FromMinutes(30));
        logger.LogWarning("The streamer exited with code {Code}", 3221225477);
        logger.LogError("Disk full for C:\\Users\\someone\\x");
        logger.LogCritical("Disk full for C:\\Users\\someone\\x");

        Assert.Equal((2, 2), (digest.Warnings, digest.Errors));
        var top = digest.Top(10);
        Assert.Equal(("Warning", "Supervisor", "The streamer exited with code #", 2, _clock.GetUtcNow()),
            (top[0].Level, top[0].Category, top[0].Message, top[0].Count, top[0].Last));
        Assert.Equal(["Disk full for C:\\Users\\~\\x", "Disk full for C:\\Users\\~\\x"], top.Skip(1).Select(e => e.Message));
        Assert.Single(digest.Top(1));

        // The first warning leaves the window an hour after it came.
        _clock.Advance(TimeSpan.FromMinutes(31));
        Assert.Equal((1, 2), (digest.Warnings, digest.Errors));
        _clock.Advance(TimeSpan.FromMinutes(30));
        Assert.Empty(digest.Top(10));
    }
}
