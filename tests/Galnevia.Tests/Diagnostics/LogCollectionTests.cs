using System.IO.Compression;
using Galnevia.Diagnostics;
using Galnevia.Protocol.Reports;
using Microsoft.Extensions.Logging;

namespace Galnevia.Tests.Diagnostics;

/// <summary>Log files written, taken since the last take, archived whole and read back: always scrubbed on the way out.</summary>
public sealed class LogCollectionTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("galnevia-logs-").FullName;
    readonly string _logs;

    public LogCollectionTests() => _logs = Directory.CreateDirectory(Path.Combine(_dir, "logs")).FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    static Dictionary<string, string> Entries(string archive)
    {
        using var zip = ZipFile.OpenRead(archive);
        return zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
    }

    [Theory]
    [InlineData(@"open C:\Users\someone\log.txt", @"open C:\Users\~\log.txt")]
    [InlineData("cwd /home/someone/app", "cwd /home/~/app")]
    [InlineData("Authorization: Bearer abcdefghijklmnopqrstu", "Authorization: Bearer ~")]
    [InlineData("password=abcd1234; apiKey: 'zzzzzz'", "password=~; apiKey: '~'")]
    [InlineData("pwd=abc", "pwd=abc")]
    public void ScrubMasksOnlyTheSensitivePart(string line, string expected) => Assert.Equal(expected, Scrub.Text(line));

    [Fact]
    public void TheJournalTakesWholeNewLinesAndMovesOnOnlyWhenTheArchiveIsAccepted()
    {
        var log = Path.Combine(_logs, "client-1.log");
        var marks = Path.Combine(_dir, "diagnostics", "marks.txt");
        var journal = new LogJournal(_logs, "*.log", marks);
        var archive = Path.Combine(_dir, "a.zip");
        File.WriteAllText(log, "one password=abcd1234\ntwo\npart");

        var first = journal.TakeNew(archive)!;
        Assert.Equal(["logs/client-1.log"], first.Files);
        var entries = Entries(archive);
        Assert.Equal("one password=~\ntwo\n", entries["logs/client-1.log"].ReplaceLineEndings("\n"));
        Assert.NotNull(LogArchiveAbout.Parse(System.Text.Encoding.UTF8.GetBytes(entries[LogArchiveAbout.EntryName])));

        // A later take starts at the mark, and says so.
        const string Rest = "... (from byte 26 of the file: what came before went earlier or did not fit)\npartial\nthree\n";
        File.AppendAllText(log, "ial\nthree\n");
        Assert.NotNull(journal.TakeNew(archive, accept: _ => false));
        Assert.Equal(Rest, Entries(archive)["logs/client-1.log"].ReplaceLineEndings("\n"));
        // Refused: the same lines come again.
        Assert.NotNull(journal.TakeNew(archive));
        Assert.Equal(Rest, Entries(archive)["logs/client-1.log"].ReplaceLineEndings("\n"));
        Assert.Null(journal.TakeNew(archive));

        // A file cut short is read from its start.
        File.WriteAllText(log, "new\n");
        journal.TakeNew(archive);
        Assert.Equal("new\n", Entries(archive)["logs/client-1.log"].ReplaceLineEndings("\n"));
    }

    [Fact]
    public void OverItsBudgetTheJournalKeepsTheNewestLines()
    {
        File.WriteAllText(Path.Combine(_logs, "a.log"), "aaaaaaaaa\nbbbbbbbbb\nccccccccc\n");
        var journal = new LogJournal(_logs, "*.log", Path.Combine(_dir, "marks.txt"), folderInArchive: "", maxBytes: 15);
        var archive = Path.Combine(_dir, "a.zip");

        journal.TakeNew(archive);

        var text = Entries(archive)["a.log"].ReplaceLineEndings("\n");
        Assert.StartsWith("... (from byte 20 of the file", text);
        Assert.EndsWith("\nccccccccc\n", text);
        Assert.DoesNotContain("bbb", text);
    }

    [Fact]
    public void AnArchiveTakesPriorityFilesFirstAndLeavesOutWhatDoesNotFit()
    {
        File.WriteAllText(Path.Combine(_logs, "old.log"), new string('o', 600) + "\n");
        File.SetLastWriteTimeUtc(Path.Combine(_logs, "old.log"), DateTime.UtcNow.AddDays(-1));
        Directory.CreateDirectory(Path.Combine(_logs, "2025"));
        File.WriteAllText(Path.Combine(_logs, "2025", "new.log"), "token=abcdefgh\n");
        var status = Path.Combine(_dir, "status.json");
        File.WriteAllText(status, new string('s', 500));
        var dump = Path.Combine(_dir, "a.dmp");
        byte[] dumpBytes = [0x4d, 0x44, 0, 0x0a, 0xff];
        File.WriteAllBytes(dump, dumpBytes);

        var entries = LogArchive.FilesOf(_logs, "*.log", "logs", recursive: true).ToList();
        Assert.Equal(["logs/2025/new.log", "logs/old.log"], entries.Select(e => e.Name));
        entries.Add(new LogArchiveEntry(status, "status.json", true));
        entries.Add(new LogArchiveEntry(dump, "dumps/a.dmp"));
        entries.Add(new LogArchiveEntry(Path.Combine(_dir, "missing.txt"), "missing.txt"));

        var archive = Path.Combine(_dir, "all.zip");
        var result = LogArchive.Create(archive, entries, maxBytes: 600);

        Assert.Equal(["status.json", "logs/2025/new.log", "dumps/a.dmp"], result.Files);
        Assert.Equal(["logs/old.log", "missing.txt"], result.LeftOut);
        Assert.Equal(new FileInfo(archive).Length, result.Bytes);
        Assert.Equal("token=~\n", Entries(archive)["logs/2025/new.log"].ReplaceLineEndings("\n"));
        using var zip = ZipFile.OpenRead(archive);
        using var raw = new MemoryStream();
        zip.GetEntry("dumps/a.dmp")!.Open().CopyTo(raw);
        Assert.Equal(dumpBytes, raw.ToArray());
    }

    [Fact]
    public void TheTailOfALogIsItsLastWholeLinesScrubbed()
    {
        var log = Path.Combine(_logs, "streamer-1.log");
        File.WriteAllLines(log, Enumerable.Range(1, 500).Select(i => $"line {i} secret=abcd{i}"));

        var tail = LogTail.Read(LogTail.Newest(_logs, "streamer-*.log"), 3);

        Assert.Equal(["line 498 secret=~", "line 499 secret=~", "line 500 secret=~"], tail);
        Assert.Empty(LogTail.Read(Path.Combine(_logs, "none.log"), 3));
        Assert.Null(LogTail.Newest(Path.Combine(_dir, "nowhere"), "*.log"));
    }

    [Fact]
    public void TheFileLoggerWritesOneLineAnEntryRollsAtItsCapAndKeepsTheNewestFiles()
    {
        foreach (var (day, age) in new[] { ("20250101", 3), ("20250102", 2) })
        {
            File.WriteAllText(Path.Combine(_logs, $"host-{day}.log"), "old\n");
            File.SetLastWriteTimeUtc(Path.Combine(_logs, $"host-{day}.log"), DateTime.UtcNow.AddDays(-age));
        }

        using (var provider = new FileLoggerProvider(_logs, "host", new ManualClock(), maxFileBytes: 150, maxFiles: 3))
        {
            var logger = provider.CreateLogger("Galnevia.Diagnostics.ReportSender");
            logger.LogWarning("sent {Count} of {DeviceId}", 3, "0123456789ABCDEF0123456789abcdef");
            logger.LogInformation("second\nline");
            logger.LogInformation("third");
        }

        var lines = File.ReadAllLines(Path.Combine(_logs, "host-20250314.log"));
        Assert.Equal("2025-03-14 12:00:00.000 WRN ReportSender: [galnevia device=0123456789abcdef0123456789abcdef] sent 3 of 0123456789ABCDEF0123456789abcdef", lines[0]);
        Assert.Equal("2025-03-14 12:00:00.000 INF ReportSender: second line", lines[1]);
        // Past the cap the day goes on in a numbered part; opening it dropped the least recently written file.
        Assert.EndsWith("INF ReportSender: third", File.ReadAllText(Path.Combine(_logs, "host-20250314.1.log")).TrimEnd());
        Assert.Equal(["host-20250102.log", "host-20250314.1.log", "host-20250314.log"],
            Directory.GetFiles(_logs, "host-*.log").Select(Path.GetFileName).Order());
    }
}
