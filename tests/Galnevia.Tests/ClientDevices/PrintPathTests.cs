/*
 * Checks three things about the Windows printer. It refuses an unsuitable job before asking its
 * backend anything, and spends no pages doing so. A stuck PDF renderer takes the printer away,
 * reported once. The page budget and job titles also behave as expected. Each test gets its own
 * temporary folder for the documents it prints, deleted in Dispose. The backend only counts calls,
 * so a count of zero shows that Windows was never reached.
 */
using Galnevia.Client.Devices.Printing;
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.ClientDevices;

/// <summary>What a lent printer refuses before Windows is asked anything, and the hour's page budget.</summary>
public sealed class PrintPathTests : IDisposable
{
    private static readonly PrinterEntry Office = new() { Name = "Office", IsReady = true };
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets a
    /// fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("galnevia-print-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Theory]
    [InlineData("notes.txt", "plain text, not a PDF", PrintJobFormat.Pdf, 1, "the document is not a PDF, or it is damaged")]
    [InlineData("big.pdf", "%PDF-1.7 and far more than the sixty-four bytes this printer takes", PrintJobFormat.Pdf, 1,
        "the document is too large to print: 66 bytes, and at most 64 bytes are taken")]
    [InlineData("job.xps", "%PDF-1.7", PrintJobFormat.Xps, 1, "the printer takes PDF documents only")]
    [InlineData("job.pdf", "%PDF-1.7", PrintJobFormat.Pdf, 2, "more copies than the printer was offered for")]
    public async Task A_job_the_document_or_the_offer_rules_out_is_refused_and_costs_no_pages(
        string file, string content, PrintJobFormat format, int copies, string expected)
    {
        var path = Path.Combine(_folder, file);
        await File.WriteAllTextAsync(path, content);
        // Ten pages to spend; the count must still be ten after the refusal.
        var budget = new PrintBudget(10);
        var backend = new Backend();
        // The 64-byte cap is what makes the second row's 66-byte text too large.
        using var printer = new WindowsPrinter(Office, new WindowsPrinterOptions { Budget = budget, MaxDocumentBytes = 64 }, backend);

        var outcome = await printer.PrintAsync(path, format, default, "notes", copies, CancellationToken.None);

        Assert.Equal((false, expected), (outcome.Succeeded, outcome.Text));
        Assert.Equal(0, backend.Asked);
        Assert.Equal(10, budget.PagesLeft);
    }

    [Fact]
    public async Task A_renderer_left_stuck_takes_the_printer_from_the_session_once()
    {
        var path = Path.Combine(_folder, "job.pdf");
        await File.WriteAllTextAsync(path, "%PDF-1.7");
        var breaker = new RenderBreaker();
        // The breaker starts stuck, as if an earlier render had never finished.
        breaker.Stick();
        using var printer = new WindowsPrinter(Office, null, new Backend(), breaker);
        var failures = new List<string>();
        printer.Failed += failures.Add;

        await printer.PrintAsync(path, PrintJobFormat.Pdf, default, "a", 1, CancellationToken.None);
        // The first print is not checked. The second must report the busy renderer, and Failed
        // must have fired exactly once, with that same text.
        var outcome = await printer.PrintAsync(path, PrintJobFormat.Pdf, default, "b", 1, CancellationToken.None);

        Assert.StartsWith("the PDF renderer of this PC is busy", outcome.Text);
        Assert.Equal([outcome.Text], failures);
    }

    [Fact]
    public void The_budget_gives_an_hour_its_pages_and_takes_back_a_block_not_printed()
    {
        var time = new ManualTime();
        var budget = new PrintBudget(2000, time);

        // Taking 1500 of 2000 leaves 500, so a request for 600 is refused with null rather than
        // given a partial block.
        var first = budget.TryTake(1500)!;
        Assert.Null(budget.TryTake(600));
        first.GiveBack();
        // Giving the same block back twice restores its pages only once.
        first.GiveBack();
        Assert.Equal(2000, budget.PagesLeft);

        budget.TryTake(2000);
        // Pages come back only after a full hour: none at 59 minutes, all 2000 at 60.
        time.Advance(TimeSpan.FromMinutes(59));
        Assert.Equal(0, budget.PagesLeft);
        time.Advance(TimeSpan.FromMinutes(1));
        Assert.Equal(2000, budget.PagesLeft);
    }

    [Theory]
    [InlineData("  Q3\treport\r\n(final) ", "Q3 report (final)")]
    [InlineData("\u0007\u200B ", "document")]
    public void The_spooler_names_a_job_by_its_title_on_one_line(string title, string expected) =>
        Assert.Equal(expected, PrintTitle.Clean(title));

    /// <summary>A backend that only counts being asked: nothing here may reach it.</summary>
    private sealed class Backend : IPrintBackend
    {
        /// <summary>
        /// Counts every call; each test expects it to stay at zero.
        /// </summary>
        public int Asked { get; private set; }
        public QueueState ReadQueue(string printerName) { Asked++; return new QueueState(true, 0, 0, "USB001"); }
        public PrinterTraits ReadTraits(string printerName) { Asked++; return new PrinterTraits(); }
        public void Print(PrintRequest request, IPageSource pages) => Asked++;
    }
}
