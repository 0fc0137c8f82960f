using Galnevia.Diagnostics;
using Galnevia.Protocol.Reports;

namespace Galnevia.Tests.Diagnostics;

/// <summary>The crash reporter's records, their grouping by signature, and the outbox they are filed into.</summary>
public sealed class CrashReportingTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("galnevia-crash-").FullName;
    readonly ManualClock _clock = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    ReportOutbox Outbox(int maxFiles = 400) => new(Path.Combine(_dir, "outbox"), maxFiles: maxFiles, clock: _clock);

    CrashReporter Crashes(ReportOutbox outbox, Func<EnvironmentReport>? environment = null) =>
        new(new Reporter(outbox, ReportSides.ClientWindow, "1.2.3", "install-1", clock: _clock), "app", new RecentLogBuffer(), environment);

    static Exception Thrown(Func<Exception> make)
    {
        try { throw make(); }
        catch (Exception caught) { return caught; }
    }

    List<ReportEnvelope> Filed(ReportOutbox outbox) => outbox.List().Select(item => outbox.Read(item)!).ToList();

    [Fact]
    public void CaughtExceptionsFromOnePlaceGroupWhateverTheirMessage()
    {
        var outbox = Outbox();
        var crashes = Crashes(outbox, () => throw new InvalidOperationException("no environment"));

        Assert.NotNull(crashes.Report(Thrown(() => new IOException("disk full")), fatal: true, exitCode: 3));
        Assert.NotNull(crashes.Report(Thrown(() => new IOException("access denied")), fatal: false));
        Assert.NotNull(crashes.Report(Thrown(() => new InvalidDataException("disk full")), fatal: false));

        var filed = Filed(outbox);
        Assert.All(filed, envelope => Assert.Equal(ReportKinds.Crash, envelope.Kind));
        Assert.Equal(filed[0].Signature, filed[1].Signature);
        Assert.NotEqual(filed[0].Signature, filed[2].Signature);
        Assert.Equal("IOException: disk full", filed[0].Title);

        var crash = filed[0].ReadBody<CrashReport>()!;
        Assert.Equal("System.IO.IOException", crash.ExceptionType);
        Assert.StartsWith("Galnevia.Tests.Diagnostics.CrashReportingTests", crash.Where);
        Assert.True(crash.Fatal);
        Assert.Equal(3, crash.ExitCode);
        Assert.Null(crash.Environment);   // a throwing environment source costs the environment, not the report
    }

    [Fact]
    public void TheSignatureTakesTheRootCauseAndTheInnermostOwnFrame()
    {
        var parse = Thrown(() => { int.Parse("x"); return new Exception(); });
        // Framework frames come first on the stack; the own frame below them is where the failure is.
        Assert.StartsWith("Galnevia.Tests.", ExceptionSignature.Where(parse));
        Assert.Null(ExceptionSignature.Where(new Exception("never thrown")));

        var wrappedIo = new InvalidOperationException("request failed", Thrown(() => new IOException("refused")));
        var wrappedTimeout = new InvalidOperationException("request failed", Thrown(() => new TimeoutException("refused")));
        Assert.NotEqual(ExceptionSignature.Compute(wrappedIo), ExceptionSignature.Compute(wrappedTimeout));
        Assert.Equal("request failed <- refused", ExceptionSignature.Message(wrappedIo));

        var huge = ExceptionSignature.Describe(new Exception(new string('x', 20_000)));
        Assert.Equal(ExceptionSignature.MaxStackLength + 4, huge.Length);
        Assert.EndsWith("\n...", huge);
    }

    [Fact]
    public void ExitsGroupByTheShapeOfTheMessageAndTheExitCodeAndDumpsTravelWithThem()
    {
        var outbox = Outbox();
        var crashes = Crashes(outbox);
        var kept = Path.Combine(_dir, "kept.dmp");
        var captured = Path.Combine(_dir, "captured.dmp");
        File.WriteAllText(kept, "dump");
        File.WriteAllText(captured, "dump");

        crashes.ReportFailure("exit", "The streamer exited with code 5 after 12.5 s", exitCode: 5, dump: kept, dumpBytes: 4);
        crashes.ReportFailure("exit", "The streamer exited with code 5 after 981 s", exitCode: 5);
        crashes.ReportFailure("exit", "The streamer exited with code 6 after 12.5 s", exitCode: 6);
        crashes.ReportHang("streamer", "hung", "The streamer: no pulse", null, "stack", dump: captured, dumpBytes: 4);

        var filed = Filed(outbox);
        Assert.Equal(filed[0].Signature, filed[1].Signature);
        Assert.NotEqual(filed[0].Signature, filed[2].Signature);
        Assert.Equal(ReportKinds.Hang, filed[3].Kind);
        Assert.Equal("app: The streamer exited with code 5 after 12.5 s", filed[0].Title);
        Assert.Equal(4, filed[0].ReadBody<CrashReport>()!.DumpBytes);

        // The host's own dump stays where it was, a captured one moves into the outbox.
        var items = outbox.List();
        Assert.True(File.Exists(kept));
        Assert.False(File.Exists(captured));
        Assert.NotNull(items[0].AttachmentPath);
        Assert.NotNull(items[3].AttachmentPath);
    }

    [Fact]
    public void AReporterThatIsOffWritesNothingAndTitlesAreScrubbedAndCut()
    {
        var outbox = Outbox();
        var on = true;
        var reporter = new Reporter(outbox, ReportSides.HostService, "1.0.0", "install-1", () => on, _clock);

        var title = "Bearer abcdefghijklmnopqrstuvwxyz " + new string('t', 250);
        Assert.NotNull(reporter.Write("health", title, new { A = 1 }));
        on = false;
        Assert.Null(reporter.Write("health", "second", new { A = 1 }));

        var envelope = Assert.Single(Filed(outbox));
        Assert.Equal(200, envelope.Title!.Length);
        Assert.StartsWith("Bearer ~ ttt", envelope.Title);
        Assert.Equal(ReportSides.HostService, envelope.Side);
    }

    [Fact]
    public void TheOutboxDropsItsOldestOverBudgetAndAnUnreadableEnvelope()
    {
        var outbox = Outbox(maxFiles: 2);
        var added = 0;
        outbox.Added += () => added++;
        foreach (var title in new[] { "first", "second", "third" })
        {
            outbox.Add(ReportEnvelope.Create("crash", "client-window", "1", _clock.GetUtcNow(), "i", title, new { }));
            _clock.Advance(TimeSpan.FromMilliseconds(5));
        }

        Assert.Equal(3, added);
        Assert.Equal(["second", "third"], Filed(outbox).Select(envelope => envelope.Title));

        var broken = outbox.List()[0];
        File.WriteAllText(broken.EnvelopePath, "{ not json");
        Assert.Null(outbox.Read(broken));
        Assert.Equal(1, outbox.Count);
    }
}
