/*
 * Drives the printer lister over an in-memory spooler. It checks which queues are listed, how each
 * driver's description becomes an offer, and what the list says when a driver fails or stalls.
 * Separate tests cover how queues that belong to the host's own printing are recognised. Others
 * cover how a description's copies, papers and resolutions are clamped, deduplicated or dropped to
 * form the offer.
 */
using Galnevia.Client.Devices.Printing;
using Galnevia.Client.Devices.Printing.Native;
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.ClientDevices;

/// <summary>The printer list over a made-up spooler, and the offer a driver's answers make.</summary>
public sealed class PrinterListTests
{
    [Fact]
    public async Task The_list_leaves_out_hidden_fax_and_host_queues_and_says_what_each_printer_can_do()
    {
        // Of the six queues, the fax, hidden, pending-deletion and host IPP queues are expected to
        // be left out, which leaves Archive and Office. The default is named "office" in lower
        // case, yet Office is reported as default, so the name match ignores case.
        var source = new Spooler
        {
            Default = "office",
            Queues =
            [
                new("Office", "IP_10.0.0.5", "HP Universal", "", "2nd floor", 0, 0),
                new("Fax", "SHRFAX:", "Fax", "", "", PrinterStatus.AttributeFax, 0),
                new("Hidden", "USB001", "Driver", "", "", PrinterStatus.AttributeHidden, 0),
                new("Going", "USB002", "Driver", "", "", 0, PrinterStatus.PendingDeletion),
                new("Galnevia remote", "WSD-1", "Microsoft IPP Class Driver", "", "", 0, 0),
                new("Archive", "C:\\out\\print.pdf", "PDF", "", "", 0, 0x1),
            ],
            PortValues = { ["WSD-1"] = ["http://127.0.0.1:8631/ipp/print/0123456789abcdef0123"] },
        };
        // Only Office has a description. Asking for any other one throws, and the list then gives
        // the same remark as for a timeout, as Archive shows.
        source.Descriptions["Office"] = new PrinterDescription
        {
            Name = "Office",
            SupportsColour = true,
            SupportsTwoSided = true,
            MaxCopies = 999,
            Papers = [new ReportedPaper(9, "A4", 2100, 2970)],
        };

        var entries = await new PrinterLister(source).ListAsync(new PrinterCatalogueOptions(), CancellationToken.None);

        // Listed in name order.
        Assert.Equal(["Archive", "Office"], entries.Select(entry => entry.Name));
        var office = entries[1];
        Assert.True(office.IsDefault && office.IsReady);
        // Two-sided support yields both the long-edge and the short-edge flag.
        Assert.Equal(PrinterFlags.Colour | PrinterFlags.TwoSidedLongEdge | PrinterFlags.TwoSidedShortEdge, office.Capabilities!.Flags);
        // PDF is the only format offered.
        Assert.Equal([PrintJobFormat.Pdf], office.Capabilities.Formats);
        var archive = entries[0];
        Assert.False(archive.IsReady);
        Assert.Null(archive.Capabilities);
        // The remark joins each applicable note with "; ".
        Assert.Equal("did not say what it can do in time; a virtual printer: it writes a file or starts a program of its own, "
            + "and may show a window; the printer is paused", archive.Remark);

        var all = await new PrinterLister(source).ListAsync(
            new PrinterCatalogueOptions { IncludeGalneviaQueues = true }, CancellationToken.None);
        // With IncludeGalneviaQueues set, the host queue is listed along with a reason, and a
        // printer cannot be built on it.
        var host = Assert.Single(all, entry => entry.Name == "Galnevia remote");
        Assert.NotNull(host.GalneviaQueueReason);
        Assert.Throws<ArgumentException>(() => new WindowsPrinter(host));
    }

    [Fact]
    public async Task A_driver_that_hangs_costs_the_list_no_more_than_its_timeout()
    {
        // With Hang set, every description read blocks for up to ten seconds.
        var source = new Spooler { Queues = [new("Stuck", "USB001", "Driver", "", "", 0, 0)], Hang = true };
        var options = new PrinterCatalogueOptions { DetailsTimeout = TimeSpan.FromMilliseconds(200) };

        var started = DateTime.UtcNow;
        var entry = Assert.Single(await new PrinterLister(source).ListAsync(options, CancellationToken.None));

        // The three-second bound is deliberately loose around the 200 ms timeout to allow for a
        // slow test machine.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(3));
        Assert.Null(entry.Description);
        Assert.Equal("did not say what it can do in time", entry.Remark);
        // Frees the blocked read so it does not keep running for ten seconds after the test.
        source.Release.Set();
    }

    [Theory]
    [InlineData("Galnevia 6f1c2d3e-4b5a-6978-8091-a2b3c4d5e6f7", "IP_1", "Driver", null, true)]
    [InlineData("Galnevia office", "IP_1", "Driver", null, false)]
    [InlineData("", "http://127.0.0.1:631/ipp/print/abc", "Driver", null, true)]
    [InlineData("", "http://192.0.2.7:631/ipp/print/abc", "Driver", null, false)]
    [InlineData("", "WSD-7", "Driver", "ipp://localhost:631/ipp/print/abc", true)]
    [InlineData("", "USB001", "Driver", "http://127.0.0.1:631/ipp/print/abc", false)]
    public void Host_queues_are_known_by_location_port_or_port_values(
        string location, string port, string driver, string? portValue, bool recognised)
    {
        // Port values are supplied through a callback. The rows show which queues count. A
        // "Galnevia" location followed by a GUID counts, but a plain name does not. A loopback IPP
        // port counts, but another address does not. A loopback port value counts on a WSD port,
        // but not on USB001.
        var reason = GalneviaQueues.Recognise(driver, port, location, "", () => portValue is null ? [] : [portValue]);
        Assert.Equal(recognised, reason is not null);
    }

    [Fact]
    public void The_offer_clamps_copies_drops_repeated_papers_and_keeps_only_an_offered_default()
    {
        var offer = PrinterCapabilityMapper.ToOffer(new PrinterDescription
        {
            MaxCopies = 100_000,
            SupportsCollate = true,
            SupportsColour = null,
            // Letter twice (once a little off) and A4 a hair off; the default is a sheet not listed.
            Papers = [new(1, "Letter", 2159, 2794), new(1, "Letter", 2160, 2794), new(9, "A4", 2101, 2969), new(0, "Tiny", 5, 5)],
            DefaultPaper = new ReportedPaper(70, "A6", 1050, 1480),
            Resolutions = [new(300, 300), new(600, 600), new(0, 600), new(70_000, 600)],
            DefaultResolution = new ReportedResolution(600, 600),
        });

        // 100000 copies does not fit a ushort, so it is clamped to 65535.
        Assert.Equal(ushort.MaxValue, offer.MaxCopies);
        // A null colour setting means unknown, so no colour flag is set.
        Assert.Equal(PrinterFlags.Collate, offer.Flags);
        // Papers reported in tenths of a millimetre come out in hundredths, so 2159 becomes
        // 21_590. The two Letter entries a tenth apart collapse into one, the near-A4 sheet comes
        // out as A4, and the 5x5 sheet is dropped.
        Assert.Equal([new PaperSize(21_590, 27_940), PaperSizes.A4], offer.Papers);
        // The A6 default is not among the offered papers, so the offer has no default.
        Assert.Null(offer.DefaultPaper);
        // Resolutions with a zero or 70_000 dpi are dropped, and 600 comes before 300.
        Assert.Equal([new PrintResolution(600, 600), new PrintResolution(300, 300)], offer.Resolutions);

        var bare = PrinterCapabilityMapper.ToOffer(new PrinterDescription { Name = "x" });
        // A description that states nothing still offers one copy on A4.
        Assert.Equal(1, bare.MaxCopies);
        Assert.Equal([PaperSizes.A4], bare.Papers);
    }

    /// <summary>A spooler made up for the lister.</summary>
    private sealed class Spooler : IPrinterSource
    {
        public string? Default { get; init; }
        public IReadOnlyList<SpoolerQueue> Queues { get; init; } = [];
        /// <summary>
        /// Port values, looked up by port name.
        /// </summary>
        public Dictionary<string, IReadOnlyList<string>> PortValues { get; } = [];
        public Dictionary<string, PrinterDescription> Descriptions { get; } = [];
        public bool Hang { get; init; }
        public ManualResetEventSlim Release { get; } = new();

        public string? GetDefaultPrinterName() => Default;

        public IReadOnlyList<SpoolerQueue> EnumerateQueues() => Queues;

        /// <summary>
        /// Plays the driver's part: it blocks when Hang is set, and it throws for a printer without
        /// a description so that the lister's failure path runs.
        /// </summary>
        public PrinterDescription ReadDescription(string printerName)
        {
            if (Hang)
                Release.Wait(TimeSpan.FromSeconds(10));
            return Descriptions.TryGetValue(printerName, out var description)
                ? description
                : throw new InvalidOperationException("no driver");
        }

        /// <summary>
        /// Null for a port that has no values.
        /// </summary>
        public IReadOnlyList<string>? ReadPortValues(string port) => PortValues.GetValueOrDefault(port);
    }
}
