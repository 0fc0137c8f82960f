/*
 * Tests start an IppPrinterServer on the loopback with one printer, "lab", and post encoded IPP
 * messages to it over HttpClient. InitializeAsync sets the job callback, starts the server and
 * then adds the printer, and each test reads the port only after Start. The Request and SendAsync
 * helpers encode a message, append any document bytes, post it and decode the reply. The reply is
 * decoded only when it comes back as application/ipp. The tests check attribute answers, the job
 * handed to the callback with its spool file, refusal when not accepting, and two kinds of bad
 * request: malformed bytes get an HTTP error and a valid message with missing content gets an IPP
 * error.
 */
using System.Net;
using System.Net.Http.Headers;
using Galnevia.Ipp;
using SharpIpp.Protocol;
using SharpIpp.Protocol.Models;

namespace Galnevia.Tests.Ipp;

/// <summary>IPP round trips through the receiver's own server on the loopback.</summary>
public sealed class IppPrinterServerTests : IAsyncLifetime
{
    /// <summary>
    /// A unique spool directory per test instance lets DisposeAsync delete it without touching
    /// other runs.
    /// </summary>
    private readonly string _spool = Path.Combine(Path.GetTempPath(), "galnevia-ipp-" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient _http = new();
    /// <summary>
    /// The callback fills this list while the server handles a request, so it adds under a lock.
    /// </summary>
    private readonly List<IppReceivedJob> _jobs = new();
    private IppPrinterServer _server = null!;

    public Task InitializeAsync()
    {
        _server = new IppPrinterServer(new IppServerOptions { SpoolDirectory = _spool }, _ => { });
        // The callback is set before Start, so no job can arrive with nobody listening.
        _server.JobReceived = job => { lock (_jobs) { _jobs.Add(job); } };
        _server.Start();
        _server.AddPrinter(new IppPrinterDescription
        {
            Id = "lab",
            Name = "Lab Printer",
            Uuid = Guid.NewGuid(),
            PaperSizes = [new IppPaperSize(21000, 29700), new IppPaperSize(27940, 21590, "Letter")],
            IsColor = true,
        });
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The server is disposed before the spool is deleted, so no request is still writing into
        // it.
        await _server.DisposeAsync();
        _http.Dispose();
        Directory.Delete(_spool, recursive: true);
    }

    [Fact]
    public async Task GetPrinterAttributesAnswersWithThePrintersDescription()
    {
        var (status, response) = await SendAsync(Request(IppOperation.GetPrinterAttributes));

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal((short)IppStatusCode.SuccessfulOk, response!.Code);
        var printer = response.Sections.Single(section => section.Tag == SectionTag.PrinterAttributes).Attributes;
        Assert.Equal("Lab Printer", Values(printer, "printer-name").Single());
        // The URI uses the port the server took at Start, which is also the port Request and
        // SendAsync use.
        Assert.Equal($"ipp://{IPAddress.Loopback}:{_server.Port}/ipp/print/lab", Values(printer, "printer-uri-supported").Single());
        // The landscape letter is listed turned to portrait, under its PWG name.
        Assert.Equal(["iso_a4_210x297mm", "na_letter_8.5x11in"], Values(printer, "media-supported"));
        Assert.Equal(true, Values(printer, "printer-is-accepting-jobs").Single());
    }

    [Fact]
    public async Task PrintJobHandsTheDocumentAndItsSettingsToTheJobCallback()
    {
        var request = Request(IppOperation.PrintJob);
        request.Sections[0].Attributes.Add(new(Tag.NameWithoutLanguage, "job-name", "Invoice"));
        request.Sections[0].Attributes.Add(new(Tag.MimeMediaType, "document-format", "application/pdf"));
        var job = new IppSection(SectionTag.JobAttributes);
        job.Attributes.Add(new(Tag.Integer, "copies", 2));
        job.Attributes.Add(new(Tag.Keyword, "media", "na_letter_8.5x11in"));
        job.Attributes.Add(new(Tag.Enum, "orientation-requested", (int)IppOrientation.Landscape));
        job.Attributes.Add(new(Tag.Resolution, "printer-resolution", new Resolution(118, 118, ResolutionUnit.DotsPerCentimeter)));
        job.Attributes.Add(new(Tag.Keyword, "finishings-col-name", "staple"));
        request.Sections.Add(job);
        // The document bytes travel after the encoded attributes in the same HTTP body; see
        // SendAsync.
        var document = "%PDF-1.7 a page"u8.ToArray();

        var (_, response) = await SendAsync(request, document);

        Assert.Equal((short)IppStatusCode.SuccessfulOk, response!.Code);
        var answered = response.Sections.Single(section => section.Tag == SectionTag.JobAttributes).Attributes;
        Assert.Equal((int)JobState.Completed, Values(answered, "job-state").Single());
        var received = Assert.Single(_jobs);
        Assert.Equal("lab", received.PrinterId);
        Assert.Equal(document, File.ReadAllBytes(received.DocumentPath));
        Assert.Equal(document.Length, received.DocumentLength);
        Assert.Equal(("Invoice", 2, IppOrientation.Landscape), (received.Attributes.JobName, received.Attributes.Copies, received.Attributes.Orientation));
        // The letter media keyword comes back as the portrait size, 21590 wide by 27940 high.
        Assert.Equal(new IppPaperSize(21590, 27940), received.Attributes.MediaSize);
        Assert.Equal(new IppResolution(300, 300), received.Attributes.Resolution);
        // An attribute the server has no field for is kept by name in Other.
        Assert.Equal("staple", received.Attributes.Other["finishings-col-name"]);

        // Disposing the job is what deletes its spool file.
        received.Dispose();
        Assert.False(File.Exists(received.DocumentPath));
    }

    [Fact]
    public async Task APrinterThatIsNotAcceptingRefusesTheJob()
    {
        Assert.True(_server.SetAccepting("lab", false));

        var (_, response) = await SendAsync(Request(IppOperation.PrintJob), "%PDF"u8.ToArray());

        Assert.Equal((short)IppStatusCode.ServerErrorNotAcceptingJobs, response!.Code);
        Assert.Empty(_jobs);
        // A refused job leaves nothing behind in the spool.
        Assert.Empty(Directory.GetFiles(_spool));
    }

    [Theory]
    // The message ends inside its 8-byte header.
    [InlineData("0200000b")]
    // An attribute before any group tag.
    [InlineData("0200000b0000000147001261747472696275746573")]
    // An integer value of three bytes.
    [InlineData("0200000b0000000101210006636f7069657300030000010003")]
    public async Task AMalformedRequestIsRefusedWithBadRequest(string hex)
    {
        // Raw bytes are posted here without IppProtocol encoding them, so the server's own parser
        // meets the damage.
        var (status, response) = await SendAsync(Convert.FromHexString(hex));

        Assert.Equal(HttpStatusCode.BadRequest, status);
        // The reply is not application/ipp, so SendAsync returns no message.
        Assert.Null(response);
    }

    [Fact]
    public async Task ARequestWithoutTheLeadingCharsetIsAnsweredBadRequestInIpp()
    {
        var request = Request(IppOperation.GetPrinterAttributes);
        // Index 0 is attributes-charset, which Request always adds first.
        request.Sections[0].Attributes.RemoveAt(0);

        var (status, response) = await SendAsync(request);

        // The message still parses, so HTTP says 200 and the refusal is carried as an IPP status.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal((short)IppStatusCode.ClientErrorBadRequest, response!.Code);
    }

    /// <summary>
    /// The operation group holds charset, language and printer-uri in that order. RequestId is
    /// fixed at 7.
    /// </summary>
    private IppMessage Request(IppOperation operation)
    {
        var message = new IppMessage { Code = (short)operation, RequestId = 7 };
        var group = new IppSection(SectionTag.OperationAttributes);
        group.Attributes.Add(new(Tag.Charset, "attributes-charset", "utf-8"));
        group.Attributes.Add(new(Tag.NaturalLanguage, "attributes-natural-language", "en"));
        group.Attributes.Add(new(Tag.Uri, "printer-uri", $"ipp://{IPAddress.Loopback}:{_server.Port}/ipp/print/lab"));
        message.Sections.Add(group);
        return message;
    }

    private Task<(HttpStatusCode, IppMessage?)> SendAsync(IppMessage request, byte[]? document = null)
    {
        using var body = new MemoryStream();
        IppProtocol.Write(request, body);
        // Writing an empty array when there is no document keeps one path for both cases.
        body.Write(document ?? []);
        return SendAsync(body.ToArray());
    }

    private async Task<(HttpStatusCode, IppMessage?)> SendAsync(byte[] body)
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
        using var answer = await _http.PostAsync($"http://{IPAddress.Loopback}:{_server.Port}/ipp/print/lab", content);
        // Error replies without an IPP body are told apart by content type and returned with a
        // null message.
        if (answer.Content.Headers.ContentType?.MediaType != "application/ipp")
        {
            return (answer.StatusCode, null);
        }

        return (answer.StatusCode, await IppProtocol.ReadMessageAsync(await answer.Content.ReadAsStreamAsync()));
    }

    /// <summary>
    /// Every attribute with the name contributes one entry in order, so a multi-valued attribute
    /// gives several values.
    /// </summary>
    private static List<object?> Values(IEnumerable<IppAttribute> group, string name) =>
        group.Where(attribute => attribute.Name == name).Select(attribute => attribute.Value).ToList();
}
