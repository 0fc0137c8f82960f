/*
 * One identity service's sign-in for this client: the token provider that keeps it alive, the
 * sealed file it is kept in, and the interactive sign-in that starts it. SignInAsync runs the
 * authorization code flow with PKCE: it listens on a loopback redirect port, opens the
 * authorization address in the browser, waits for the redirect (or a pasted callback address)
 * within the sign-in timeout, and redeems the code for tokens, which the provider then holds and
 * stores. Every way it can end is a SignInResult; only the caller's cancellation surfaces as
 * Cancelled rather than as an exception.
 */
using System.Buffers.Text;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Galnevia.Client.Core;

/// <summary>What a client needs of an <see cref="OidcAuthentication"/> beyond the identity service's settings.</summary>
public sealed record OidcAuthenticationOptions
{
    /// <summary>Opens the sign-in page; null uses the system browser.</summary>
    public IBrowserLauncher? Browser { get; init; }

    /// <summary>Transport for the identity service's requests; null for the default HTTP transport.</summary>
    public HttpMessageHandler? HttpHandler { get; init; }

    /// <summary>Knobs of each interactive sign-in.</summary>
    public OidcSignInOptions SignIn { get; init; } = new();
}

/// <summary>The sign-in of one identity service: interactive sign-in, renewal, storage and sign-out.</summary>
public sealed class OidcAuthentication : IDisposable
{
    private readonly IdentityServiceClient _identity;
    private readonly IBrowserLauncher _browser;
    private readonly OidcAuthenticationOptions _options;
    private readonly TimeProvider _clock = TimeProvider.System;

    /// <param name="settings">The identity service.</param>
    /// <param name="stateDirectory">The state folder the sign-in is kept in.</param>
    /// <param name="options">Browser, transport and sign-in knobs; defaults when null.</param>
    public OidcAuthentication(OidcSettings settings, string stateDirectory, OidcAuthenticationOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        Settings = settings;
        _options = options ?? new OidcAuthenticationOptions();
        _browser = _options.Browser ?? new SystemBrowserLauncher();
        _identity = new IdentityServiceClient(settings, _options.HttpHandler, _clock);
        var store = new ProtectedFileTokenStore(Path.Combine(stateDirectory, ProtectedFileTokenStore.DefaultFileName), settings);
        Tokens = new OidcTokenProvider(store, _identity, new OidcTokenProviderOptions(), _clock);
    }

    /// <summary>The identity service this sign-in belongs to.</summary>
    public OidcSettings Settings { get; }

    /// <summary>The access tokens of the sign-in, kept alive and stored.</summary>
    public OidcTokenProvider Tokens { get; }

    public bool IsSignedIn => Tokens.IsSignedIn;

    /// <summary>Raised when the sign-in ends, by the user or by a refused renewal.</summary>
    public event Action<SignedOutNotice>? SignedOut
    {
        add => Tokens.SignedOut += value;
        remove => Tokens.SignedOut -= value;
    }

    /// <summary>Takes up the stored sign-in, if there is one of this identity service.</summary>
    public TokenLoadStatus Restore() => Tokens.Restore();

    /// <summary>Ends the sign-in here and, as far as it answers, at the identity service.</summary>
    public Task SignOutAsync(CancellationToken cancellationToken = default) => Tokens.SignOutAsync(cancellationToken);

    /// <summary>Signs in through the browser.</summary>
    public async Task<SignInResult> SignInAsync(CancellationToken cancellation = default)
    {
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

        await using var listener = CallbackListener.Open(Settings.RedirectPorts, state);
        if (listener is null)
        {
            return new SignInResult(SignInOutcome.Failed, null,
                "None of the sign-in ports (" + string.Join(", ", Settings.RedirectPorts) + ") is free on this PC.",
                Failure: SignInFailure.NoFreePort);
        }

        OidcEndpoints endpoints;
        try
        {
            endpoints = await _identity.GetEndpointsAsync(cancellation).ConfigureAwait(false);
        }
        catch (IdentityServiceException ex)
        {
            return new SignInResult(SignInOutcome.Failed, null, ex.Message, ex.Error, SignInFailure.IdentityServiceUnreachable);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return new SignInResult(SignInOutcome.Cancelled, null, "The sign-in was cancelled.");
        }

        var address = AuthorizationAddress(endpoints.AuthorizationEndpoint, listener.RedirectUri, challenge, state);
        try
        {
            await _browser.OpenAsync(address, cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return new SignInResult(SignInOutcome.Cancelled, null, "The sign-in was cancelled.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new SignInResult(SignInOutcome.Failed, null, "The browser could not be opened: " + ex.Message,
                Failure: SignInFailure.BrowserFailed);
        }

        LoopbackCallback callback;
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            limit.CancelAfter(_options.SignIn.Timeout);
            if (_options.SignIn.Paste is { } paste)
                _ = ReadPastesAsync(paste, listener, limit.Token);
            try
            {
                callback = await listener.Callback.WaitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                return new SignInResult(SignInOutcome.Cancelled, null, "The sign-in was cancelled.");
            }
            catch (OperationCanceledException)
            {
                return new SignInResult(SignInOutcome.TimedOut, null, "The sign-in was not finished in the browser in time.");
            }
            finally
            {
                // Stops reading pastes once the callback is in.
                limit.Cancel();
            }
        }

        if (callback.Error is { } error)
        {
            callback.Respond(false);
            return new SignInResult(error == "access_denied" ? SignInOutcome.Refused : SignInOutcome.Failed, null,
                "The identity service did not sign you in: " + (callback.ErrorDescription ?? error), error);
        }

        try
        {
            var requestedAt = _clock.GetUtcNow();
            var grant = await _identity.ExchangeCodeAsync(callback.Code!, listener.RedirectUri.AbsoluteUri, verifier,
                cancellation).ConfigureAwait(false);
            var tokens = OidcTokens.From(grant, requestedAt);
            Tokens.SignIn(tokens);
            callback.Respond(true);
            return new SignInResult(SignInOutcome.Succeeded, tokens, "Signed in.");
        }
        catch (IdentityServiceException ex)
        {
            callback.Respond(false);
            return new SignInResult(ex.IsInvalidGrant ? SignInOutcome.Refused : SignInOutcome.Failed, null, ex.Message,
                ex.Error, SignInFailure.TokenRequestFailed);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            callback.Respond(false);
            return new SignInResult(SignInOutcome.Cancelled, null, "The sign-in was cancelled.");
        }
    }

    /// <summary>The authorization request of RFC 6749 §4.1.1 with the PKCE challenge of RFC 7636.</summary>
    private Uri AuthorizationAddress(Uri endpoint, Uri redirect, string challenge, string state)
    {
        var query = new StringBuilder(endpoint.Query.Length > 1 ? endpoint.Query[1..] + "&" : string.Empty);
        void Add(string name, string value) =>
            query.Append(name).Append('=').Append(Uri.EscapeDataString(value)).Append('&');
        Add("response_type", "code");
        Add("client_id", Settings.ClientId);
        Add("redirect_uri", redirect.AbsoluteUri);
        Add("scope", string.Join(' ', Settings.Scopes));
        Add("state", state);
        Add("code_challenge", challenge);
        Add("code_challenge_method", "S256");
        query.Length--;
        return new UriBuilder(endpoint) { Query = query.ToString() }.Uri;
    }

    /// <summary>Takes pasted callback addresses until one is this sign-in's callback.</summary>
    private static async Task ReadPastesAsync(ICallbackPaste paste, CallbackListener listener, CancellationToken cancellationToken)
    {
        try
        {
            while (await paste.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
            {
                if (!Uri.TryCreate(line.Trim(), UriKind.Absolute, out var address))
                {
                    paste.NotTaken("That is not an address.");
                    continue;
                }
                switch (listener.Take(address, out _))
                {
                    case CallbackVerdict.Taken:
                        return;
                    case CallbackVerdict.NotThisSignIn:
                        paste.NotTaken("That address belongs to another sign-in.");
                        break;
                    case CallbackVerdict.AlreadyAnswered:
                        paste.NotTaken("This sign-in has already been answered.");
                        return;
                    default:
                        paste.NotTaken("That is not the address the browser ended on.");
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The sign-in ended.
        }
    }

    public void Dispose()
    {
        Tokens.Dispose();
        _identity.Dispose();
    }
}
