/*
 * Tests how print queue clean-up finds the spooler ports and queues that belong to a journal
 * entry, and how PrintQueueManager removes them and clears entries. FakeSpooler keeps lists of
 * queues and ports and drops whatever it is asked to remove. Manager builds a manager over it,
 * with a journal file in a per-test temporary directory and short intervals. An entry holds a
 * printer UUID, its IPP URL and when it was recorded. Matching goes from the entry to its ports,
 * then from those ports and the entry to its queues.
 */
using Galnevia.Host.Platform.Printing;

namespace Galnevia.Tests.HostPlatform;

/// <summary>
/// Which spooler ports and queues belong to a journal entry, and what a clean-up does with them.
/// </summary>
public sealed class PrintQueueTests : IDisposable
{
    private static readonly Guid Printer = new("0f8fad5b-d9cb-469f-a165-70867728950e");
    private const string Url = "ipp://localhost:8631/ipp/print/0f8fad5bd9cb469fa16570867728950e";

    private readonly string _directory = Directory.CreateTempSubdirectory("galnevia-print-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>The spooler's lists, removing what it is asked to.</summary>
    private sealed class FakeSpooler : IPrintQueueSystem
    {
        public SpoolerState Spooler { get; set; } = SpoolerState.Running;

        public List<PrintQueueRecord> Queues { get; } = [];

        public List<PrintPortRecord> Ports { get; } = [];

        public PrintQueueResult AddIppQueue(Uri printerUrl, string location) => PrintQueueResult.Ok;

        public IReadOnlyList<PrintQueueRecord> ListQueues() => [.. Queues];

        public IReadOnlyList<PrintPortRecord> ListPorts() => [.. Ports];

        public PrintQueueResult RemoveJobs(PrintQueueRecord queue) => PrintQueueResult.Ok;

        public PrintQueueResult RemoveQueue(PrintQueueRecord queue)
        {
            Queues.Remove(queue);
            return PrintQueueResult.Ok;
        }

        public PrintQueueResult RemovePort(PrintPortRecord port)
        {
            Ports.Remove(port);
            return PrintQueueResult.Ok;
        }

        public SpoolerState GetSpoolerState() => Spooler;

        public bool? IsPrinterRemembered(Guid printerUuid) => false;
    }

    /// <summary>
    /// Puts the printer's UUID, in N form, into the URL and dates the entry age before now, so
    /// clean-up can treat it as young or old.
    /// </summary>
    private static PrintQueueJournalEntry Entry(Guid printer, TimeSpan age) =>
        new(printer, Url.Replace("0f8fad5bd9cb469fa16570867728950e", printer.ToString("N")), DateTimeOffset.UtcNow - age);

    /// <summary>
    /// A port carries a Url property only when a value is given.
    /// </summary>
    private static PrintPortRecord Port(string name, string? value = null) =>
        new(name, "Microsoft IPP Port Monitor", value is null ? new Dictionary<string, string?>() : new() { ["Url"] = value });

    private (PrintQueueManager Manager, FakeSpooler Spooler) Manager()
    {
        var spooler = new FakeSpooler();
        var options = new PrintQueueOptions
        {
            PollInterval = TimeSpan.FromMilliseconds(1),
            PortGrace = TimeSpan.Zero,
            WatchInterval = Timeout.InfiniteTimeSpan,
        };
        return (new PrintQueueManager(spooler, new PrintQueueJournal(Path.Combine(_directory, "queues.json")), options), spooler);
    }

    [Fact]
    public void PortsAndQueuesOfAnEntryAreFoundByItsPrinter()
    {
        var entry = Entry(Printer, TimeSpan.Zero);
        // Ports match by an IPP_ name with the UUID in D form, or by a Url value holding the UUID
        // in N form, upper case included; IPP_other matches neither.
        PrintPortRecord[] ports =
        [
            Port("IPP_0f8fad5b-d9cb-469f-a165-70867728950e"),
            Port("WSD-1234", "printer 0F8FAD5BD9CB469FA16570867728950E"),
            Port("IPP_other"),
        ];
        // Queues match when on a matched port, or when their Location equals what LocationOf gives
        // for the printer, even on the unrelated port LPT1:.
        PrintQueueRecord[] queues =
        [
            new("Office", "WSD-1234", "driver"),
            new("Located", "LPT1:", "driver", Location: PrintQueueManager.LocationOf(Printer)),
            new("Theirs", "IPP_other", "driver"),
        ];

        var ours = PrintQueueMatching.PortsOf(ports, entry);

        Assert.Equal(["IPP_0f8fad5b-d9cb-469f-a165-70867728950e", "WSD-1234"], ours.Select(p => p.Name));
        Assert.Equal(["Office", "Located"], PrintQueueMatching.QueuesOf(queues, ours, entry).Select(q => q.Name));
    }

    [Fact]
    public void CleanUpRemovesQueueThenPortAndClearsTheEntry()
    {
        var (manager, spooler) = Manager();
        // An hour-old entry, so clean-up does not treat it as young.
        var entry = Entry(Printer, TimeSpan.FromHours(1));
        manager.Journal.Add(entry);
        spooler.Ports.Add(Port("IPP_" + Printer.ToString("D")));
        // Two jobs still on the queue do not stop its removal.
        spooler.Queues.Add(new PrintQueueRecord("Office", "IPP_" + Printer.ToString("D"), "driver", JobCount: 2));

        var result = manager.CleanUp();

        Assert.True(result.Complete);
        // The removal reports one queue and one port removed, the spooler lists end empty and the
        // entry leaves the journal.
        Assert.Equal((PrintQueueRemovalOutcome.Removed, 1, 1), (result.Entries[0].Removal.Outcome, result.Entries[0].Removal.QueuesRemoved, result.Entries[0].Removal.PortsRemoved));
        Assert.Empty(spooler.Queues);
        Assert.Empty(spooler.Ports);
        Assert.Empty(manager.Journal.Read());
    }

    [Fact]
    public void CleanUpKeepsAYoungEntryAndClearsAnOldOneThatLeftNothing()
    {
        var (manager, _) = Manager();
        var young = Entry(Guid.NewGuid(), TimeSpan.Zero);
        var old = Entry(Guid.NewGuid(), TimeSpan.FromHours(1));
        manager.Journal.Add(young);
        manager.Journal.Add(old);

        // The young entry with nothing in the spooler stays Pending and in the journal; the old
        // one is AlreadyGone, counts as success and is removed; one Pending entry makes the result
        // incomplete.
        var result = manager.CleanUp();

        Assert.Equal(
            [PrintQueueRemovalOutcome.Pending, PrintQueueRemovalOutcome.AlreadyGone],
            result.Entries.Select(e => e.Removal.Outcome));
        Assert.True(result.Entries[1].Removal.Succeeded);
        Assert.Equal([young.PrinterUuid], manager.Journal.Read().Select(e => e.PrinterUuid));
        Assert.False(result.Complete);
    }

    [Fact]
    public void CleanUpWithTheSpoolerStoppedTouchesNothing()
    {
        var (manager, spooler) = Manager();
        // With the spooler stopped, the entry fails and both the port and the journal entry stay.
        spooler.Spooler = SpoolerState.Stopped;
        manager.Journal.Add(Entry(Printer, TimeSpan.FromHours(1)));
        spooler.Ports.Add(Port("IPP_" + Printer.ToString("D")));

        var result = manager.CleanUp();

        Assert.Equal(PrintQueueRemovalOutcome.Failed, result.Entries[0].Removal.Outcome);
        Assert.Single(spooler.Ports);
        Assert.Single(manager.Journal.Read());
    }

    [Fact]
    public void TheInvalidMethodErrorOfWmiMeansAnUnsupportedSystem()
    {
        // WBEM_E_INVALID_METHOD: the spooler's WMI class lacks the method asked for.
        Assert.Equal(PrintQueueOutcome.UnsupportedSystem, PrintQueueOutcomes.Classify(unchecked((int)0x8004102E)));
    }
}
