using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Galnevia.Client.Core;

namespace Galnevia.Tests.ClientCore;

/// <summary>The sign-in kept alive by OidcTokenProvider, stored on disk, and started in the browser.</summary>
public sealed class SignInTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("galnevia-signin-").FullName;
    readonly StandInIdentity _identity = new();

    public void Dispose()
    {
        _identity.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// With no ports given, the defaults are used. The browser test passes one port found free.
    /// </summary>
    static OidcSettings Settings(params int[] ports) => new()
    {
        Issuer = StandInIdentity.Issuer,
        RedirectPorts = ports.Length > 0 ? ports : OidcSettings.DefaultRedirectPorts,
    };

    ProtectedFileTokenStore Store() => new(Path.Combine(_folder, "signin.bin"), Settings());

    OidcTokenProvider Provider(ProtectedFileTokenStore store) => new(Settings(), store, _identity,
        new OidcTokenProviderOptions { RetryDelays = [], FailureCooldown = TimeSpan.Zero });

    OidcTokens SignedIn(OidcTokenProvider provider, TimeSpan left)
    {
        _identity.Issue("refresh-0");
        var tokens = new OidcTokens("access-0", DateTimeOffset.UtcNow + left, "refresh-0", null);
        provider.SignIn(tokens);
        return tokens;
    }

    [Fact]
    public async Task A_token_near_its_end_is_renewed_once_and_the_rotation_is_stored()
    {
        var store = Store();
        var provider = Provider(store);
        SignedIn(provider, TimeSpan.FromSeconds(30));

        // Two callers at once share one renewal.
        var tokens = await Task.WhenAll(provider.GetAccessTokenAsync().AsTask(), provider.GetAccessTokenAsync().AsTask());

        Assert.Equal(tokens[0], tokens[1]);
        Assert.NotEqual("access-0", tokens[0]);
        Assert.Single(_identity.TokenRequests);
        Assert.Equal("refresh-0", _identity.TokenRequests[0]["refresh_token"]);
        var stored = store.Load();
        Assert.Equal(TokenLoadStatus.Loaded, stored.Status);
        Assert.Equal(tokens[0], stored.Tokens!.AccessToken);
        Assert.Equal("refresh-1", stored.Tokens.RefreshToken);
        Assert.Equal("alice", provider.UserName);
    }

    [Fact]
    public async Task A_refused_renewal_ends_the_sign_in_and_clears_the_store()
    {
        var store = Store();
        var provider = Provider(store);
        SignedIn(provider, TimeSpan.FromSeconds(30));
        // A 400 on renewal counts as a rejection, which must sign out, raise SignedOut and clear
        // the store.
        _identity.RefreshAnswer = HttpStatusCode.BadRequest;
        SignedOutNotice? notice = null;
        provider.SignedOut += n => notice = n;

        var refused = await Assert.ThrowsAsync<SignedOutException>(() => provider.GetAccessTokenAsync().AsTask());

        Assert.Equal(SignedOutReason.RefreshRejected, refused.Reason);
        Assert.Equal(SignedOutReason.RefreshRejected, notice?.Reason);
        Assert.False(provider.IsSignedIn);
        // The store reports Missing, so a rejected session leaves no file behind to reload.
        Assert.Equal(TokenLoadStatus.Missing, store.Load().Status);
    }

    [Fact]
    public async Task A_new_sign_in_is_renewed_on_its_own_while_the_last_one_is_still_renewing()
    {
        var held = new HeldFirstRenewal(_identity);
        var provider = new OidcTokenProvider(Settings(), Store(), held,
            new OidcTokenProviderOptions { RetryDelays = [], FailureCooldown = TimeSpan.Zero });
        SignedIn(provider, TimeSpan.FromSeconds(30));
        var first = provider.GetAccessTokenAsync().AsTask();

        _identity.Issue("refresh-b");
        // A fresh sign-in arrives while the old renewal is held. The next call must not wait on
        // that renewal but renew "refresh-b" itself.
        provider.SignIn(new OidcTokens("access-b", DateTimeOffset.UtcNow.AddSeconds(30), "refresh-b", null));
        var second = provider.GetAccessTokenAsync().AsTask();
        // The held renewal is released only after the second call has started, so the two overlap.
        held.Release.SetResult();
        await first;

        Assert.NotEqual("access-b", await second);
        Assert.Contains(_identity.TokenRequests, request => request["refresh_token"] == "refresh-b");
    }

    /// <summary>
    /// With 30 s left, a 503 on renewal still lets the old token out. With 2 s left it is too close
    /// to its end, and a transient TokenRefreshException is thrown. Either way the sign-in stays.
    /// </summary>
    [Theory]
    [InlineData(30, true)]
    [InlineData(2, false)]
    public async Task A_failing_service_leaves_the_sign_in_and_the_token_while_it_lasts(int secondsLeft, bool handedOut)
    {
        var provider = Provider(Store());
        SignedIn(provider, TimeSpan.FromSeconds(secondsLeft));
        _identity.RefreshAnswer = HttpStatusCode.ServiceUnavailable;

        if (handedOut)
        {
            Assert.Equal("access-0", await provider.GetAccessTokenAsync());
        }
        else
        {
            var failure = await Assert.ThrowsAsync<TokenRefreshException>(() => provider.GetAccessTokenAsync().AsTask());
            Assert.True(failure.IsTransient);
        }
        Assert.True(provider.IsSignedIn);
    }

    [Fact]
    public void The_token_file_round_trips_and_keeps_to_its_identity_service()
    {
        var store = Store();
        Assert.Equal(TokenLoadStatus.Missing, store.Load().Status);
        var tokens = new OidcTokens("a", DateTimeOffset.UnixEpoch.AddYears(60), "r", "i", "openid");
        store.Save(tokens);

        Assert.Equal(tokens, store.Load().Tokens);
        // The same file read under another ClientId must be refused as OtherIdentity.
        var other = new ProtectedFileTokenStore(store.FilePath, Settings() with { ClientId = "another" });
        Assert.Equal(TokenLoadStatus.OtherIdentity, other.Load().Status);
        var bytes = File.ReadAllBytes(store.FilePath);
        // Flipping one bit of the last byte must make the file Unreadable rather than yield
        // altered tokens.
        bytes[^1] ^= 1;
        File.WriteAllBytes(store.FilePath, bytes);
        Assert.Equal(TokenLoadStatus.Unreadable, store.Load().Status);
        store.Delete();
        Assert.Equal(TokenLoadStatus.Missing, store.Load().Status);
    }

    [Theory]
    [InlineData(null, SignInOutcome.Succeeded)]
    [InlineData("access_denied", SignInOutcome.Refused)]
    public async Task The_browser_sign_in_takes_only_its_own_callback(string? error, SignInOutcome outcome)
    {
        var browser = new Browser(_identity, error);
        using var auth = new OidcAuthentication(Settings(FreePort()), _folder,
            new OidcAuthenticationOptions { Browser = browser, HttpHandler = _identity });

        var result = await auth.SignInAsync();

        Assert.Equal(outcome, result.Outcome);
        // The first callback carried state "another", so it must get 400 without ending the
        // sign-in.
        Assert.Equal(HttpStatusCode.BadRequest, browser.Answers[0]); // a callback of another sign-in
        Assert.Equal(HttpStatusCode.OK, await browser.Last);
        Assert.Equal(error is null, auth.IsSignedIn);
        Assert.Equal(error is null ? TokenLoadStatus.Loaded : TokenLoadStatus.Missing,
            new ProtectedFileTokenStore(Path.Combine(_folder, ProtectedFileTokenStore.DefaultFileName), Settings()).Load().Status);
    }

    static int FreePort()
    {
        // Binding port 0 lets the system pick a free port. Stopping the probe releases it for the
        // listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Holds the first token request until released; the later ones go straight on.</summary>
    sealed class HeldFirstRenewal(HttpMessageHandler identity) : DelegatingHandler(identity)
    {
        /// <summary>
        /// Interlocked counting ensures only the first /token request waits, even with concurrent
        /// calls.
        /// </summary>
        int _seen;
        /// <summary>
        /// With asynchronous continuations, SetResult in the test does not run the held request
        /// inline on the test's thread.
        /// </summary>
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri!.AbsolutePath == "/token" && Interlocked.Increment(ref _seen) == 1)
                await Release.Task;
            return await base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>Plays the user: sends a callback of another sign-in first, then its own.</summary>
    sealed class Browser(StandInIdentity identity, string? error) : IBrowserLauncher
    {
        readonly HttpClient _http = new();
        public List<HttpStatusCode> Answers { get; } = [];
        public Task<HttpStatusCode> Last { get; private set; } = Task.FromResult(HttpStatusCode.NotFound);

        public async Task OpenAsync(Uri address, CancellationToken cancellationToken)
        {
            // Each parameter is split on its first '=' only, and its value is unescaped.
            var query = address.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            Assert.Equal("S256", query["code_challenge_method"]);
            identity.Challenge = query["code_challenge"];
            var back = query["redirect_uri"];
            // The stray callback with the wrong state is awaited and its status recorded before
            // the real callback is sent.
            using (var stray = await _http.GetAsync($"{back}?code={StandInIdentity.Code}&state=another", cancellationToken))
                Answers.Add(stray.StatusCode);
            var answer = error is null ? $"code={StandInIdentity.Code}" : $"error={error}";
            // The real callback runs on its own task and is not awaited, so OpenAsync returns
            // while SignInAsync waits for it. The test reads the status through Last.
            Last = Task.Run(async () =>
            {
                using var response = await _http.GetAsync($"{back}?{answer}&state={Uri.EscapeDataString(query["state"])}");
                return response.StatusCode;
            });
        }
    }
}
