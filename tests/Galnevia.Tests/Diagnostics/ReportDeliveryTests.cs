/*
 * Exercises ReportSender's rounds over a ReportOutbox through a scripted transport, and
 * HttpReportTransport's reading of server answers through an in-memory message handler. Each test
 * instance owns a fresh temporary directory that holds the outbox and any attachment, and Dispose
 * deletes it. Sender tests fill the outbox with the File helper, run TrySendNowAsync, and compare
 * what the transport recorded with the outbox count and the sender's counters. Transport tests
 * inspect the requests and bodies the handler captured.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Galnevia.Diagnostics;
using Galnevia.Protocol.Reports;

namespace Galnevia.Tests.Diagnostics;

/// <summary>The sender's rounds over the outbox, and how the HTTP transport reads the server's answers.</summary>
public sealed class ReportDeliveryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so no test sees another test's outbox or
    /// attachments.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("galnevia-send-").FullName;
    readonly ReportOutbox _outbox;

    public ReportDeliveryTests() => _outbox = new ReportOutbox(Path.Combine(_dir, "outbox"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The attachment is written first because Add is told to move it into the outbox. The title is
    /// what ScriptedTransport records, so tests refer to envelopes by title.
    /// </summary>
    void File(string title, string? attachment = null)
    {
        if (attachment is not null) System.IO.File.WriteAllText(attachment, "archive");
        _outbox.Add(ReportEnvelope.Create("logs", "client-window", "1", DateTimeOffset.UtcNow, "i", title, new { }), attachment, moveAttachment: true);
    }

    /// <summary>Answers each envelope and each file from a script, and remembers what it was sent.</summary>
    sealed class ScriptedTransport : IReportTransport
    {
        public readonly List<string> Envelopes = [];
        public readonly List<string> Files = [];
        /// <summary>
        /// Answer ids are "id-" plus the title, so title "a" comes back as "id-a" and a test can
        /// tell which envelope each acceptance belongs to.
        /// </summary>
        public Func<ReportEnvelope, ReportSendResult> OnEnvelope = e => new(ReportSendOutcome.Sent, new ReportAccepted("id-" + e.Title));
        public Func<string, ReportSendResult> OnFile = _ => new(ReportSendOutcome.Sent);

        public Task<ReportSendResult> SendAsync(ReportEnvelope envelope, CancellationToken cancellationToken)
        {
            Envelopes.Add(envelope.Title!);
            return Task.FromResult(OnEnvelope(envelope));
        }

        public Task<ReportSendResult> SendFileAsync(string reportId, Stream file, string fileName, CancellationToken cancellationToken)
        {
            // The report id is recorded rather than the file name, so repeated uploads for one
            // accepted report show up as repeated ids.
            Files.Add(reportId);
            return Task.FromResult(OnFile(reportId));
        }
    }

    [Fact]
    public async Task ARoundSendsOldestFirstAndEmptiesTheOutbox()
    {
        File("a");
        File("b");
        var transport = new ScriptedTransport();
        await using var sender = new ReportSender(_outbox, transport);
        var accepted = new List<string>();
        sender.Accepted += (envelope, answer) => accepted.Add(answer.Id);

        // TrySendNowAsync gives true here because the round ends with the outbox empty; the theory
        // below shows false whenever entries remain.
        Assert.True(await sender.TrySendNowAsync(TimeSpan.FromSeconds(10)));
        // Envelopes went out in the order they were added.
        Assert.Equal(["a", "b"], transport.Envelopes);
        Assert.Equal(["id-a", "id-b"], accepted);
        Assert.Equal(2, sender.Delivered);
        Assert.Equal(0, _outbox.Count);
    }

    [Fact]
    public async Task AnAcceptedEnvelopeIsNotSentAgainWhenOnlyItsFileFailed()
    {
        File("a", Path.Combine(_dir, "a.zip"));
        // The envelope is accepted, but its file is told to wait three minutes.
        var transport = new ScriptedTransport { OnFile = _ => new(ReportSendOutcome.RetryLater, RetryAfter: TimeSpan.FromMinutes(3)) };
        await using var sender = new ReportSender(_outbox, transport);

        Assert.False(await sender.TrySendNowAsync(TimeSpan.FromSeconds(10)));
        // The entry stays in the outbox carrying the id it was accepted under, and the sender
        // keeps the retry delay from the file's answer.
        Assert.Equal("id-a", Assert.Single(_outbox.List()).AcceptedId);
        Assert.Equal(TimeSpan.FromMinutes(3), sender.LastRetryAfter);

        transport.OnFile = _ => new(ReportSendOutcome.Sent);
        Assert.True(await sender.TrySendNowAsync(TimeSpan.FromSeconds(10)));
        // The second round sends only the file, under the id remembered from the first round, so
        // the envelope goes out just once.
        Assert.Equal(["a"], transport.Envelopes);
        Assert.Equal(["id-a", "id-a"], transport.Files);
        // No file ending in .sent is left in the outbox directory once the upload has gone
        // through.
        Assert.Empty(Directory.GetFiles(_outbox.Directory, "*.sent"));
    }

    [Theory]
    [InlineData(ReportSendOutcome.Rejected, true, 0)]       // refused for good: dropped, the round goes on
    [InlineData(ReportSendOutcome.RetryLater, false, 2)]    // the round stops at the first, the later one waits behind it
    [InlineData(ReportSendOutcome.NotAuthorized, false, 2)]
    public async Task AnEnvelopeThatIsNotTakenEndsOrContinuesTheRound(ReportSendOutcome outcome, bool emptied, int left)
    {
        File("a");
        File("b");
        var transport = new ScriptedTransport { OnEnvelope = _ => new(outcome, Detail: "no") };
        await using var sender = new ReportSender(_outbox, transport);

        // Rejected drops each envelope and moves on, so both are sent and none remain. The other
        // two outcomes stop after "a" and leave both entries, the refused one included.
        Assert.Equal(emptied, await sender.TrySendNowAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(left, _outbox.Count);
        Assert.Equal(emptied ? ["a", "b"] : ["a"], transport.Envelopes);
    }

    [Fact]
    public async Task ASilencedInstallationSendsNothing()
    {
        File("a");
        var transport = new ScriptedTransport();
        // With Enabled returning false, the round reports false and nothing reaches the transport,
        // although one entry is waiting.
        await using var sender = new ReportSender(_outbox, transport, new ReportSenderOptions { Enabled = () => false });

        Assert.False(await sender.TrySendNowAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(transport.Envelopes);
    }

    /// <summary>
    /// Plays the server in memory: each request and its body bytes are kept, and the supplied
    /// function answers it.
    /// </summary>
    sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<HttpRequestMessage> Requests = [];
        public readonly List<byte[]> Bodies = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            // A request without content gets an empty array, so Bodies stays index-aligned with
            // Requests.
            Bodies.Add(request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken));
            return answer(request);
        }
    }

    /// <summary>
    /// The kind "crash" is what the packed-body check reads back.
    /// </summary>
    static ReportEnvelope Envelope() => ReportEnvelope.Create("crash", "host-service", "1", DateTimeOffset.UtcNow, "i", "t", new { A = 1 });

    [Theory]
    [InlineData(HttpStatusCode.OK, """{"id":"r-1"}""", ReportSendOutcome.Sent)]
    [InlineData(HttpStatusCode.OK, "{}", ReportSendOutcome.Rejected)]          // taken in, but no id: never sent twice
    [InlineData(HttpStatusCode.OK, "not json", ReportSendOutcome.Rejected)]
    [InlineData(HttpStatusCode.Unauthorized, "", ReportSendOutcome.NotAuthorized)]
    [InlineData(HttpStatusCode.Forbidden, "", ReportSendOutcome.NotAuthorized)]
    [InlineData(HttpStatusCode.BadGateway, "", ReportSendOutcome.RetryLater)]
    [InlineData(HttpStatusCode.NotFound, "", ReportSendOutcome.RetryLater)]
    [InlineData(HttpStatusCode.PaymentRequired, """{"error":"over quota"}""", ReportSendOutcome.Rejected)]
    public async Task TheServersAnswerDecidesTheOutcome(HttpStatusCode status, string body, ReportSendOutcome expected)
    {
        var server = new Server(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });
        using var transport = new HttpReportTransport(new Uri("http://reports.invalid/base/"), ReportCredentials.Device(() => ("dev", "secret")), server);

        var result = await transport.SendAsync(Envelope(), CancellationToken.None);

        Assert.Equal(expected, result.Outcome);
        // Only Sent carries an accepted id; every other outcome has none.
        Assert.Equal(expected == ReportSendOutcome.Sent ? "r-1" : null, result.Accepted?.Id);
        // For 402 the detail is the status number followed by the body's error text, so "402" and
        // "over quota" give "402 over quota".
        if (status == HttpStatusCode.PaymentRequired) Assert.Equal("402 over quota", result.Detail);
        // A 404 without a Retry-After header still yields a six-hour wait.
        if (status == HttpStatusCode.NotFound) Assert.Equal(TimeSpan.FromHours(6), result.RetryAfter);
    }

    [Fact]
    public async Task TheEnvelopeGoesPackedWithItsCredentialsAndABusyServerSaysWhenToComeBack()
    {
        var server = new Server(_ =>
        {
            var busy = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            // A Retry-After of 120 seconds on a 503 becomes the result's RetryAfter.
            busy.Headers.RetryAfter = new(TimeSpan.FromSeconds(120));
            return busy;
        });
        // This base has no trailing slash, yet the request path still keeps its "base" segment.
        using var transport = new HttpReportTransport(new Uri("http://reports.invalid/base"), ReportCredentials.Device(() => ("dev", "secret")), server);

        var result = await transport.SendAsync(Envelope(), CancellationToken.None);

        Assert.Equal((ReportSendOutcome.RetryLater, TimeSpan.FromSeconds(120)), (result.Outcome, result.RetryAfter));
        var request = Assert.Single(server.Requests);
        Assert.Equal("/base/api/v1/reports", request.RequestUri!.AbsolutePath);
        Assert.Equal("dev", request.Headers.GetValues("X-Device-Id").Single());
        Assert.Equal("gzip", request.Content!.Headers.ContentEncoding.Single());
        // The body is gzip data; once decompressed, it parses as JSON whose "kind" property is the
        // envelope's kind.
        using var json = new GZipStream(new MemoryStream(server.Bodies[0]), CompressionMode.Decompress);
        Assert.Equal("crash", JsonDocument.Parse(json).RootElement.GetProperty("kind").GetString());
    }

    [Fact]
    public async Task WithoutUsableCredentialsNothingGoesOut()
    {
        var server = new Server(_ => new HttpResponseMessage(HttpStatusCode.OK));
        // An empty secret counts as unusable, so the send returns the shared Unauthorized result
        // without making a request.
        using var halfLinked = new HttpReportTransport(new Uri("http://reports.invalid/"), ReportCredentials.Device(() => ("dev", "")), server);
        // A bearer whose token fetch throws HttpRequestException also yields Unauthorized, here
        // for a file upload.
        using var signedOut = new HttpReportTransport(new Uri("http://reports.invalid/"),
            ReportCredentials.Bearer(_ => throw new HttpRequestException("token endpoint down")), server);

        Assert.Same(ReportSendResult.Unauthorized, await halfLinked.SendAsync(Envelope(), CancellationToken.None));
        Assert.Same(ReportSendResult.Unauthorized, await signedOut.SendFileAsync("r-1", new MemoryStream(), "a.zip", CancellationToken.None));
        // The handler saw no request from either transport.
        Assert.Empty(server.Requests);
    }
}
