/*
 * The device list the window shows, read through the shell of the signed-in account over a server
 * on a handler: an older server without PCs added by number still lists the account's devices, a
 * failed read keeps the list and says why, and a sign-in the server no longer takes signs out.
 */
using System.Net;
using System.Net.Http.Json;
using Galnevia.Client.Core;
using Galnevia.Client.Shell;
using Galnevia.Protocol.Rest;

namespace Galnevia.Tests.Client;

public sealed class DeviceListTests
{
    [Fact]
    public async Task AFailedReadKeepsTheListAndAGoneSignInSignsOut()
    {
        HttpStatusCode devices = HttpStatusCode.OK;
        var server = new Server(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/devices" when devices == HttpStatusCode.OK
                => Answer(HttpStatusCode.OK, new[] { new DeviceInfo("office-id", "Office PC", true, "key", null) }),
            "/api/v1/devices" => Answer(devices, new ErrorResponse("not now")),
            _ => Answer(HttpStatusCode.NotFound, new ErrorResponse("no such route")),
        });
        var tokens = new StaticAccessTokenProvider("token");
        using var api = new GalneviaApi(new Uri("https://galnevia.test/"), server, tokens);
        string? signedOut = null;
        using var list = new DevicesShell(new ShellAccount(new Uri("https://galnevia.test/"), api, tokens, "alice"),
            new DevicesShellOptions { SignOut = reason => signedOut = reason });

        await list.RefreshAsync();
        Assert.Equal(("office-id", 0, null), (list.Devices!.Single().DeviceId, list.Added.Count, list.Status));

        devices = HttpStatusCode.InternalServerError;
        await list.RefreshAsync();
        Assert.Equal("office-id", list.Devices!.Single().DeviceId);
        Assert.False(string.IsNullOrEmpty(list.Status));
        Assert.Null(signedOut);

        devices = HttpStatusCode.Unauthorized;
        await list.RefreshAsync();
        Assert.Equal(DevicesShell.SignInExpiredReason, signedOut);
    }

    private static HttpResponseMessage Answer<T>(HttpStatusCode status, T body) =>
        new(status) { Content = JsonContent.Create(body, options: RestJson.Options) };

    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(answer(request));
    }
}
