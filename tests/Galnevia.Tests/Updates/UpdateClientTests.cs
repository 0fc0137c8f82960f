/*
 * These tests run the update client against an in-process HttpMessageHandler that plays the update
 * server. Each test describes one fixed 200,000-byte build, signs that description, and serves
 * either the build or altered bytes. The test then checks one of two outcomes: the client writes
 * the build over the target, or it throws UpdateVerificationException and leaves the directory as
 * it was. Each instance creates a temporary directory and a trusted signer, and Dispose removes
 * both.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Rest;
using Galnevia.Updates;

namespace Galnevia.Tests.Updates;

/// <summary>The update client against a server played by a handler in the test.</summary>
public sealed class UpdateClientTests : IDisposable
{
    const string Channel = "stable";
    static readonly Uri Server = new("http://updates.invalid/");
    /// <summary>
    /// Each byte is i*7 wrapped to a byte, so i=37 gives 259 and is stored as 3; because 7 is odd,
    /// every run of 256 bytes holds each value once.
    /// </summary>
    static readonly byte[] Build = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>
    /// xUnit builds a new instance for every test, so no two tests share this directory.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("galnevia-updates-").FullName;
    readonly TicketSigner _signer = NewSigner();

    public void Dispose()
    {
        _signer.Dispose();
        // The recursive delete also removes any partial file a test leaves behind.
        Directory.Delete(_dir, recursive: true);
    }

    static TicketSigner NewSigner()
    {
        // The key is needed only long enough to export it into the signer.
        using var key = IdentityKey.Generate();
        return TicketSigner.FromPkcs8(key.ExportPkcs8PrivateKey());
    }

    UpdateInfo Describe(TicketSigner signer)
    {
        // The signature covers the version and this lowercase hex SHA-256, which the client can
        // check against the bytes it downloads.
        string sha = Convert.ToHexStringLower(SHA256.HashData(Build));
        return new UpdateInfo("1.2.3", "Galnevia.exe", Build.Length, sha, DateTimeOffset.UnixEpoch,
            Signature: signer.SignBuild("1.2.3", sha));
    }

    /// <summary>
    /// The verifier trusts only _signer's public key, so a description from any other signer fails.
    /// </summary>
    UpdateClient Client(byte[] served, UpdateInfo info) =>
        new(Server, new Served(served, info), new UpdateVerifier([_signer.PublicKey]));

    /// <summary>Answers the latest-build question with a description and the file with its bytes,
    /// honouring a Range from an offset.</summary>
    sealed class Served(byte[] file, UpdateInfo info) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string path = request.RequestUri!.AbsolutePath;
            if (path == RestRoutes.UpdateLatest(Channel))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(info, options: RestJson.Options),
                });
            if (path != RestRoutes.UpdateFile(Channel, info.FileName))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));

            // With no Range header the file is served from offset 0; Single() expects exactly one
            // range.
            long from = request.Headers.Range?.Ranges.Single().From ?? 0;
            var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(file[(int)from..]),
            };
            if (from > 0)
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, file.Length - 1, file.Length);
            return Task.FromResult(response);
        }
    }

    [Fact]
    public async Task TheDescribedBuildReplacesTheTarget()
    {
        string target = Path.Combine(_dir, "Galnevia.exe");
        File.WriteAllText(target, "old");
        var offered = Describe(_signer);
        using var client = Client(Build, offered);

        var info = await client.GetLatestAsync(Channel);
        Assert.NotNull(info);
        await client.DownloadAsync(Channel, info, target);

        Assert.Equal(Build, File.ReadAllBytes(target));
        // No partial or temporary file may remain beside the target.
        Assert.Equal([target], Directory.GetFiles(_dir));
    }

    [Theory]
    [InlineData("other bytes")]
    [InlineData("shorter")]
    [InlineData("longer")]
    public async Task BytesThatAreNotTheDescribedBuildLeaveTheTargetAlone(string served)
    {
        string target = Path.Combine(_dir, "Galnevia.exe");
        File.WriteAllText(target, "old");
        // The first case inverts every byte, keeping the length but not the hash; the other two
        // cases remove the last byte or append a zero.
        byte[] bytes = served switch
        {
            "other bytes" => Build.Select(b => (byte)~b).ToArray(),
            "shorter" => Build[..^1],
            _ => [.. Build, 0],
        };
        var info = Describe(_signer);
        using var client = Client(bytes, info);

        // The description is validly signed, so this failure can only come from the served bytes.
        await Assert.ThrowsAsync<UpdateVerificationException>(() => client.DownloadAsync(Channel, info, target));

        Assert.Equal("old", File.ReadAllText(target));
        Assert.Equal([target], Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task ADescriptionSignedByAnUntrustedKeyIsRefused()
    {
        using var stranger = NewSigner();
        using var client = Client(Build, Describe(stranger));

        // The refusal happens while fetching the description, before any file is requested.
        await Assert.ThrowsAsync<UpdateVerificationException>(() => client.GetLatestAsync(Channel));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AResumedDownloadHashesThePartAlreadyThere(bool damaged)
    {
        string target = Path.Combine(_dir, "Galnevia.exe");
        byte[] part = Build[..50_000];
        // Flipping the low bit of byte 10 changes the hash of the prefix but not its length.
        if (damaged)
            part[10] ^= 1;
        File.WriteAllBytes(target + ".part", part);
        var info = Describe(_signer);
        using var client = Client(Build, info);

        var download = client.DownloadResumingAsync(Channel, info, target);

        if (damaged)
        {
            await Assert.ThrowsAsync<UpdateVerificationException>(() => download);
            // The damaged partial file must be removed, and no target may be created.
            Assert.Empty(Directory.GetFiles(_dir));
        }
        else
        {
            await download;
            Assert.Equal(Build, File.ReadAllBytes(target));
        }
    }
}
