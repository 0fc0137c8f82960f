/*
 * Holds one signed-in token set in memory under a single lock, mirrors every change into the token
 * store, and renews the access token through the identity client. Consumers go through
 * GetAccessTokenAsync or RenewAccessTokenAsync, which both lead into RefreshAsync. That method
 * either answers at once from the current state or hands out one shared background task running
 * RunRefreshAsync, AttemptRefreshAsync and WaitForTurnAsync. A generation counter is bumped by
 * every sign-in, restore and sign-out, so a finishing renewal can tell whether its sign-in still
 * exists before it adopts or ends anything. Request times, the server's pause and the last failure
 * are shared by all renewals.
 */
using System.Diagnostics;
using System.Net.Http;

namespace Galnevia.Client.Core;

/// <summary>
/// Keeps one interactive sign-in alive: an OpenID Connect access token and the refresh token
/// that renews it, persisted through an <see cref="ITokenStore"/>.
/// <para>
/// A single instance is shared by every consumer. <see cref="GetAccessTokenAsync"/> is the only
/// method such a consumer needs before sending a request.
/// </para>
/// <para>
/// <b>One refresh at a time.</b> When the refresh token is rotated on every renewal, two renewals
/// racing over the same refresh token let the loser overwrite the winner's token with one the
/// server may already have revoked. Every renewal of this provider runs through
/// <see cref="GetAccessTokenAsync"/> or <see cref="RenewAccessTokenAsync"/> and shares a single
/// refresh task, so the token is presented once regardless of how many consumers asked at the
/// same time.
/// </para>
/// <para>
/// <b>Renewal never races a caller past its own deadline.</b> A caller that is cancelled stops
/// waiting; the renewal itself keeps its own bound (see
/// <see cref="OidcTokenProviderOptions.RefreshTimeout"/>) and its failure is remembered, so later
/// callers fail fast instead of starting a fresh round against a service that has just failed.
/// </para>
/// <para>
/// <b>Only a refused renewal ends the sign-in on its own.</b> Transient trouble, a slow or
/// unreachable identity service or a store that cannot be read or written is reported only. A
/// renewal the server actively refuses, or a sign-in without a refresh token that has run out,
/// clears the sign-in and says so through <see cref="SignedOut"/>.
/// </para>
/// </summary>
public sealed class OidcTokenProvider : IAccessTokenProvider
{
    /// <summary>
    /// After a failed renewal, GetAccessTokenAsync still hands out the old token while more than
    /// this much of its lifetime is left.
    /// </summary>
    private static readonly TimeSpan UsableLeeway = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bound on the best-effort revocation at sign-out, so a slow identity service cannot
    /// hold SignOutAsync for long.
    /// </summary>
    private static readonly TimeSpan RevocationTimeout = TimeSpan.FromSeconds(5);

    private readonly ITokenStore _store;
    private readonly IdentityServiceClient _identity;
    /// <summary>
    /// True only when the public constructor built the identity client; Dispose then disposes it,
    /// otherwise the client stays with whoever passed it in.
    /// </summary>
    private readonly bool _ownsIdentity;
    private readonly OidcTokenProviderOptions _options;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Cancelled once by Dispose; every renewal links its own time budget to this token, so closing
    /// the provider also stops a renewal in flight.
    /// </summary>
    private readonly CancellationTokenSource _disposed = new();

    /// <summary>
    /// Guards the token state, the shared refresh task, the request window and the cooldown; no
    /// await, store call or event is run while it is held.
    /// </summary>
    private readonly Lock _gate = new();

    // Guarded by _gate.
    private OidcTokens? _tokens;
    /// <summary>
    /// Bumped by SignIn, Restore, SignOutAsync and EndSignIn; a renewal records it when it starts,
    /// and Adopt or EndSignIn act only if it is unchanged, so a renewal of an ended sign-in changes
    /// nothing.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The one renewal in flight, or null; RefreshAsync sets it and RunRefreshAsync clears it when
    /// the renewal finishes, whatever its result.
    /// </summary>
    private Task<RefreshOutcome>? _refreshing;
    /// <summary>The generation the renewal in <see cref="_refreshing"/> was started for.</summary>
    private int _refreshingGeneration;
    /// <summary>
    /// What CurrentOrThrow and RefreshAsync report while nobody is signed in; replaced by the
    /// notice of each sign-out.
    /// </summary>
    private SignedOutNotice _lastNotice = new(SignedOutReason.NotSignedIn, "Nobody is signed in.");

    /// <summary>Requests of the rolling window, oldest first (all guarded by <see cref="_gate"/>).</summary>
    private readonly Queue<DateTimeOffset> _requestTimes = new();
    /// <summary>
    /// End of the pause the identity service asked for; Hold only ever moves it later, and
    /// WaitForTurnAsync lets no request out before it.
    /// </summary>
    private DateTimeOffset _retryAfterUntil;
    /// <summary>
    /// Together with _lastFailure, keeps new renewals from starting before this moment;
    /// RefreshAsync hands out the remembered failure instead.
    /// </summary>
    private DateTimeOffset _cooldownUntil;
    /// <summary>
    /// Cleared by a successful renewal, SignIn and Restore, so the cooldown applies only while the
    /// last renewal failed.
    /// </summary>
    private TokenRefreshException? _lastFailure;

    /// <summary>Why the stored sign-in could not be read or written (see <see cref="PersistenceProblem"/>).</summary>
    private string? _persistenceProblem;

    /// <summary>Creates a provider from the published contract; the provider owns the HTTP client it builds.</summary>
    /// <param name="settings">Identity service parameters.</param>
    /// <param name="store">Where the signed-in state is persisted.</param>
    /// <param name="handler">Transport for the token requests; <see langword="null"/> for the default HTTP transport.</param>
    /// <param name="options">Renewal behaviour; defaults apply when <see langword="null"/>.</param>
    /// <param name="clock">Time source; defaults to the system clock.</param>
    public OidcTokenProvider(
        OidcSettings settings,
        ITokenStore store,
        HttpMessageHandler? handler = null,
        OidcTokenProviderOptions? options = null,
        TimeProvider? clock = null)
        : this(store, new IdentityServiceClient(settings, handler, clock ?? TimeProvider.System), ownsIdentity: true, options, clock)
    {
    }

    /// <summary>Creates a provider around an already configured identity client (the provider does not own it).</summary>
    internal OidcTokenProvider(
        ITokenStore store,
        IdentityServiceClient identity,
        OidcTokenProviderOptions options,
        TimeProvider clock)
        : this(store, identity, ownsIdentity: false, options, clock)
    {
    }

    /// <summary>
    /// Both the public and the internal constructors end here; validation runs on the options after
    /// defaults are applied, so a null options value is checked in its default form.
    /// </summary>
    private OidcTokenProvider(
        ITokenStore store,
        IdentityServiceClient identity,
        bool ownsIdentity,
        OidcTokenProviderOptions? options,
        TimeProvider? clock)
    {
        // Only the store is checked here; the public constructor has already built the identity
        // client before this body runs.
        ArgumentNullException.ThrowIfNull(store);

        _store = store;
        _identity = identity;
        _ownsIdentity = ownsIdentity;
        _options = options ?? new OidcTokenProviderOptions();
        _clock = clock ?? TimeProvider.System;

        // Rejects values the renewal loop cannot work with: a RefreshTimeout of zero would cancel
        // every renewal at once, and a MaxRequestsPerWindow of zero would leave no request slot in
        // the window at all.
        if (_options.RefreshBefore < TimeSpan.Zero
            || _options.RetryDelays is null
            || _options.RefreshTimeout <= TimeSpan.Zero
            || _options.FailureCooldown < TimeSpan.Zero
            || _options.MaxRequestsPerWindow < 1
            || _options.RequestWindow <= TimeSpan.Zero)
        {
            throw new ArgumentException("The options hold a value that cannot be used.", nameof(options));
        }
    }

    /// <inheritdoc />
    public event Action<SignedOutNotice>? SignedOut;

    /// <inheritdoc />
    public bool IsSignedIn
    {
        get
        {
            lock (_gate)
            {
                return _tokens is not null;
            }
        }
    }

    /// <inheritdoc />
    public string? UserName
    {
        get
        {
            OidcTokens? current;
            // The claims are parsed after the lock is released, from a snapshot that a concurrent
            // renewal cannot alter because OidcTokens is an immutable record.
            lock (_gate)
            {
                current = _tokens;
            }

            // The identity token's name claim wins and the access token's is the fallback; when
            // neither names the user, the result is null even while signed in.
            return current is not null ? JwtClaims.UserName(current.IdToken) ?? JwtClaims.UserName(current.AccessToken) : null;
        }
    }

    /// <inheritdoc />
    public SignedInAccount? Account
    {
        get
        {
            OidcTokens? current;
            lock (_gate)
            {
                current = _tokens;
            }

            return current is not null ? SignedInAccount.Of(current) : null;
        }
    }

    /// <inheritdoc />
    public DateTimeOffset? AccessTokenExpiresAt
    {
        get
        {
            lock (_gate)
            {
                // Null while signed out, so callers can tell no sign-in apart from any expiry
                // time.
                return _tokens?.AccessTokenExpiresAt;
            }
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Names only the error type, so no path of the store ends up in the text.
    /// </remarks>
    public string? PersistenceProblem => Volatile.Read(ref _persistenceProblem);

    /// <inheritdoc />
    public TokenLoadStatus Restore()
    {
        TokenLoadResult result;
        try
        {
            // Loading runs outside _gate, so a slow store does not block token reads meanwhile.
            result = _store.Load();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A store that cannot be read is never a reason to forget the sign-in: the stored
            // state may still be fine.
            Volatile.Write(ref _persistenceProblem, "The stored sign-in could not be read: " + ex.GetType().Name + ".");
            return TokenLoadStatus.Unreadable;
        }

        // Only a loaded result carrying tokens replaces the in-memory sign-in; any other status
        // leaves the current state untouched and is just returned.
        if (result.Status == TokenLoadStatus.Loaded && result.Tokens is { } restored)
        {
            lock (_gate)
            {
                _tokens = restored;
                // Bumping the generation makes a renewal still running for an earlier sign-in
                // discard its result; clearing the failure and cooldown lets the restored sign-in
                // renew at once.
                _generation++;
                _lastFailure = null;
                _cooldownUntil = default;
            }
        }

        return result.Status;
    }

    /// <inheritdoc />
    public void SignIn(OidcTokens tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        ObjectDisposedException.ThrowIf(_disposed.IsCancellationRequested, this);

        lock (_gate)
        {
            // A refresh may be in flight for the previous sign-in; its result belongs to that
            // sign-in and is discarded when it completes.
            _tokens = tokens;
            _generation++;
            _lastFailure = null;
            _cooldownUntil = default;
        }

        // Saved after the lock is released; a failed save is only recorded in PersistenceProblem
        // and the in-memory sign-in stays in effect.
        Persist(tokens);
    }

    /// <inheritdoc />
    public async ValueTask<string> GetAccessTokenAsync(TimeSpan minimumValidity = default, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed.IsCancellationRequested, this);

        var current = CurrentOrThrow();
        // The stricter of the caller's wish and the configured lead wins: with RefreshBefore at 60
        // s and minimumValidity at 120 s, a token with 90 s left is renewed, while one with 150 s
        // left is returned as is.
        var margin = minimumValidity > _options.RefreshBefore ? minimumValidity : _options.RefreshBefore;

        if (current.AccessTokenExpiresAt - _clock.GetUtcNow() >= margin)
        {
            return current.AccessToken;
        }

        // Concurrent callers all land on the same renewal task; a cancelled caller gets
        // OperationCanceledException while the renewal goes on.
        var outcome = await RefreshAsync(basis: current, cancellationToken).ConfigureAwait(false);

        if (outcome.Tokens is { } renewed)
        {
            return renewed.AccessToken;
        }

        if (outcome.SignedOut is { } stopped)
        {
            throw new SignedOutException(stopped.Reason, stopped.Message);
        }

        // Not renewed this time, but the stored token is still good: keep offline work going.
        if (current.AccessTokenExpiresAt - _clock.GetUtcNow() > UsableLeeway)
        {
            // Measured on the snapshot taken before the renewal: with 30 s left the old token is
            // still handed out, with 3 s left the failure is thrown.
            return current.AccessToken;
        }

        // Every outcome carries exactly one of tokens, notice or failure, so with the first two
        // absent the failure is set; a fresh copy is thrown so that concurrent callers never share
        // one exception instance.
        throw Describe(outcome.Failure!);
    }

    /// <inheritdoc />
    public async ValueTask<string> RenewAccessTokenAsync(string rejectedToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rejectedToken);
        ObjectDisposedException.ThrowIf(_disposed.IsCancellationRequested, this);

        var current = CurrentOrThrow();

        // A caller racing another renewal may already hold the replacement: do not renew twice.
        if (!string.Equals(current.AccessToken, rejectedToken, StringComparison.Ordinal))
        {
            // Ordinal comparison with the current token: if another renewal already replaced the
            // token the caller saw refused, that replacement is returned without asking the
            // identity service again.
            return current.AccessToken;
        }

        // Unlike GetAccessTokenAsync, there is no fallback to the old token here, since the caller
        // has just had that token refused.
        var outcome = await RefreshAsync(basis: current, cancellationToken).ConfigureAwait(false);

        if (outcome.Tokens is { } renewed)
        {
            return renewed.AccessToken;
        }

        throw outcome.SignedOut is { } stopped
            ? new SignedOutException(stopped.Reason, stopped.Message)
            : Describe(outcome.Failure!);
    }

    /// <inheritdoc />
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        OidcTokens? ended;
        var notice = new SignedOutNotice(SignedOutReason.UserRequested, "Signed out.");

        lock (_gate)
        {
            // The ended tokens are taken out under the lock, so of two concurrent sign-outs only
            // one sees them, raises the notice and revokes.
            ended = _tokens;
            _tokens = null;
            _generation++; // A refresh still on its way must not put this sign-in back.
            _lastNotice = notice;
        }

        DeleteFromStore(); // Local sign-out must not fail because the stored state cannot be removed.

        if (ended is not null)
        {
            // Raised only when a sign-in actually ended; signing out while already signed out just
            // replaces the notice and clears the store.
            Raise(notice);
        }

        // Revocation is best-effort cleanup; the local sign-out has already happened.
        if (ended?.RefreshToken is { } refreshToken)
        {
            // Linked to the caller's token and capped at RevocationTimeout, whichever fires first.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(RevocationTimeout);

            try
            {
                // Identity service errors and cancellations are swallowed below; any other
                // exception still reaches the caller.
                await _identity.RevokeRefreshTokenAsync(refreshToken, limit.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IdentityServiceException or OperationCanceledException)
            {
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A repeated call returns here, so the owned identity client is not disposed again.
        if (_disposed.IsCancellationRequested)
        {
            return;
        }

        // Cancelling stops any renewal in flight through its linked budget, and makes SignIn,
        // GetAccessTokenAsync and RenewAccessTokenAsync throw ObjectDisposedException.
        _disposed.Cancel();

        if (_ownsIdentity)
        {
            _identity.Dispose();
        }
    }

    private OidcTokens CurrentOrThrow()
    {
        lock (_gate)
        {
            // Throws with the reason of the last sign-out, or the initial not-signed-in notice
            // when there never was a sign-in.
            return _tokens ?? throw new SignedOutException(_lastNotice.Reason, _lastNotice.Message);
        }
    }

    /// <summary>
    /// Exactly one of the three members is set on every path that builds one, which lets callers
    /// branch on whichever is non-null.
    /// </summary>
    private readonly record struct RefreshOutcome(OidcTokens? Tokens, SignedOutNotice? SignedOut, TokenRefreshException? Failure);

    /// <summary>The rolling window held the request back past the refresh's time budget.</summary>
    private sealed class RateLimitedException(TimeSpan retryAfter) : Exception
    {
        /// <summary>
        /// How long the window would have held the request; passed on as the RetryAfter of the
        /// failure callers see.
        /// </summary>
        public TimeSpan RetryAfter { get; } = retryAfter;
    }

    /// <summary>
    /// Renews the token for <paramref name="basis"/>, or picks up a renewal another caller
    /// already started: every renewal of one sign-in shares one task, so the refresh token is
    /// presented once and a rotated value is never overwritten by a renewal that raced it.
    /// </summary>
    private async Task<RefreshOutcome> RefreshAsync(OidcTokens basis, CancellationToken cancellationToken)
    {
        int generation;
        Task<RefreshOutcome> inFlight;

        lock (_gate)
        {
            if (_tokens is null)
            {
                // Signed out since the caller took its snapshot: report that sign-out instead of
                // renewing.
                return new RefreshOutcome(null, _lastNotice, null);
            }

            // A caller holding a token older than the current one presents that same token, which
            // the server may already have rotated away: take the current token without a round.
            if (!ReferenceEquals(_tokens, basis))
            {
                return new RefreshOutcome(_tokens, null, null);
            }

            // Only the first caller of a round creates the task; later callers skip this block and
            // share it. A renewal still running for an earlier sign-in is never shared.
            if (_refreshing is null || _refreshingGeneration != _generation)
            {
                var now = _clock.GetUtcNow();

                // A fresh failure holds renewal back for a while: callers retry soon, and each
                // would otherwise start its own round against a service that has just failed.
                if (_lastFailure is { } lastFailure && now < _cooldownUntil)
                {
                    return new RefreshOutcome(null, null, lastFailure);
                }

                // Captured under the same lock that compared basis, so the task renews exactly the
                // sign-in this generation names.
                generation = _generation;
                _refreshingGeneration = generation;

                // A refresh that started cannot be withdrawn by a caller: its own
                // RefreshTimeout bound is the outer limit of this provider.
                _refreshing = Task.Run(
                    () => RunRefreshAsync(basis, generation),
                    CancellationToken.None);
            }

            inFlight = _refreshing;
        }

        // Being cancelled stops the wait, never the refresh itself.
        return await inFlight.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Runs one renewal and turns any unexpected failure into an outcome.</summary>
    private async Task<RefreshOutcome> RunRefreshAsync(OidcTokens basis, int generation)
    {
        try
        {
            return await AttemptRefreshAsync(basis, generation).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A renewal failure has no effect on the signed-in state.
            return new RefreshOutcome(null, null, new TokenRefreshException("Renewing the access token failed unexpectedly.", null, null, ex));
        }
        finally
        {
            lock (_gate)
            {
                // Cleared in finally so that the next round can start even if the renewal threw;
                // callers arriving after this see the updated tokens or the cooldown instead.
                if (_refreshingGeneration == generation)
                {
                    _refreshing = null;
                }
            }
        }
    }

    /// <summary>
    /// Presents the refresh token until the identity service answers, refuses it, the sign-in
    /// ends, or the attempt cannot go on: a hard bound (<see cref="OidcTokenProviderOptions.RefreshTimeout"/>),
    /// the rolling request limit (<see cref="OidcTokenProviderOptions.MaxRequestsPerWindow"/>) or
    /// the retry programme (<see cref="OidcTokenProviderOptions.RetryDelays"/>). Neither a slow
    /// answer nor a throttle holds anybody back past the hard bound.
    /// </summary>
    private async Task<RefreshOutcome> AttemptRefreshAsync(OidcTokens basis, int generation)
    {
        var refreshToken = basis.RefreshToken;

        // A sign-in without a refresh token is ended at once rather than retried, since nothing is
        // left to present.
        if (refreshToken is null || refreshToken.Length == 0)
        {
            var notice = new SignedOutNotice(SignedOutReason.NoRefreshToken, "The sign-in has run out and cannot be renewed: the identity service gave no refresh token.");
            EndSignIn(generation, notice);
            return new RefreshOutcome(null, notice, null);
        }

        // Monotonic start time, against which WaitForTurnAsync measures how much of the
        // RefreshTimeout budget is left.
        var started = Stopwatch.GetTimestamp();
        // One budget for the whole renewal, retries and waits included, which also ends when the
        // provider is disposed.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(_disposed.Token);
        limit.CancelAfter(_options.RefreshTimeout);
        var cancellation = limit.Token;

        TokenRefreshException? failure = null;
        // Index into RetryDelays: with delays of 1 s and 2 s, a service failing every time gets
        // three requests, with a 1 s and then a 2 s pause between them, before the loop gives up.
        var attempt = 0;

        while (true)
        {
            try
            {
                await WaitForTurnAsync(started, cancellation).ConfigureAwait(false);

                // Taken before the request is sent, so the expiry is reckoned from the send time
                // and errs early by the round-trip.
                var requestedAt = _clock.GetUtcNow();
                var grant = await _identity.RefreshAsync(refreshToken, cancellation).ConfigureAwait(false);
                // Fields the grant leaves out are carried over from basis.
                var renewed = OidcTokens.From(grant, requestedAt, basis);
                var adopted = Adopt(renewed, generation);

                // Adopt returns null only when the sign-in ended meanwhile, and the caller then
                // gets that sign-out's notice; if another sign-in replaced it, that sign-in's
                // tokens are returned instead.
                return adopted is null ? new RefreshOutcome(null, LastNotice(), null) : new RefreshOutcome(adopted, null, null);
            }
            catch (IdentityServiceException ex) when (ex.IsInvalidGrant)
            {
                // The server refused the presented refresh token (unknown, expired, rotated or
                // revoked): nothing the client holds can be renewed any more.
                var notice = new SignedOutNotice(SignedOutReason.RefreshRejected, "The identity service no longer accepts this sign-in: it has run out or been withdrawn, or the account has lost access to this application. Sign in again.");
                // Ends the sign-in only if it is still the one this renewal started from.
                EndSignIn(generation, notice);
                return new RefreshOutcome(null, notice, null);
            }
            catch (IdentityServiceException ex)
            {
                // Kept as the failure to report if no later attempt succeeds; each failed attempt
                // overwrites it.
                failure = new TokenRefreshException(ex.Message, ex.Error, ex.RetryAfter, ex);

                // The service throttles refreshes; pushing renewals through at once would only
                // repeat the refusal, so the server's own pause is honoured for everyone.
                if (ex.RetryAfter is { } pause)
                {
                    // The pause also holds this loop's next attempt, since WaitForTurnAsync checks
                    // it before anything else.
                    Hold(pause);
                }
            }
            catch (RateLimitedException limited)
            {
                failure = new TokenRefreshException("Renewing the access token is held back so that the request limit of the identity service is respected.", "rate_limited", limited.RetryAfter, null);

                // A wait this long cannot serve the retry programme either: the whole budget
                // would only be spent waiting out the limit it runs into.
                break;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // An earlier service error is kept over the timeout message, since it says more
                // about why the budget ran out; disposal and timeout are told apart by the
                // provider's own token.
                failure ??= new TokenRefreshException(
                    _disposed.IsCancellationRequested ? "The sign-in was closed." : "Renewing the access token took too long.",
                    null,
                    null,
                    null);

                break;
            }

            // Checked after each failed attempt; with an empty RetryDelays only a single request
            // is made.
            if (attempt >= _options.RetryDelays.Count)
            {
                break;
            }

            try
            {
                // The pause counts against the same budget; if the budget runs out while waiting,
                // the last service error stays the reported failure.
                await Task.Delay(_options.RetryDelays[attempt], cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            attempt++;
        }

        // Remembered even when only the time budget ran out: callers retrying soon should find
        // the provider has just failed instead of starting their own round.
        lock (_gate)
        {
            // Every path that reaches this point has set failure, so callers inside the cooldown
            // always get a concrete error.
            if (_generation == generation)
            {
                _lastFailure = failure;
                // With a FailureCooldown of 30 s, renewals asked for within the next 30 s get this
                // failure at once, without a request.
                _cooldownUntil = _clock.GetUtcNow() + _options.FailureCooldown;
            }
        }

        return new RefreshOutcome(null, null, failure);
    }

    private SignedOutNotice LastNotice()
    {
        lock (_gate)
        {
            return _lastNotice;
        }
    }

    /// <summary>
    /// Waits for the rolling window to open: at most <c>MaxRequestsPerWindow</c> token requests
    /// in any <c>RequestWindow</c>, and nothing at all before the identity service's throttle
    /// (<c>Retry-After</c>) has passed. A wait that cannot fit in the refresh's own time budget
    /// stops this attempt instead of parking an unlimited number of callers.
    /// </summary>
    private async Task WaitForTurnAsync(long started, CancellationToken cancellationToken)
    {
        // Re-checks after every wait, since the window and the pause are read afresh under the
        // lock each time.
        while (true)
        {
            TimeSpan wait;

            lock (_gate)
            {
                var now = _clock.GetUtcNow();

                // Drops requests that have aged out of the window, oldest first; a request exactly
                // RequestWindow old no longer counts.
                while (_requestTimes.Count > 0 && now - _requestTimes.Peek() >= _options.RequestWindow)
                {
                    _requestTimes.Dequeue();
                }

                // The server's pause takes precedence over the local window.
                if (_retryAfterUntil > now)
                {
                    wait = _retryAfterUntil - now;
                }
                else if (_requestTimes.Count >= _options.MaxRequestsPerWindow)
                {
                    // Waits until the oldest counted request ages out: with 3 allowed per 60 s and
                    // requests at 0, 10 and 20 s, a request at 30 s waits 30 s.
                    wait = _requestTimes.Peek() + _options.RequestWindow - now;
                }
                else
                {
                    // The slot is claimed under the lock before the request is sent, so it counts
                    // even if that request then fails.
                    _requestTimes.Enqueue(now);

                    break;
                }
            }

            // Continuing the example: with a RefreshTimeout of 20 s and 2 s already spent, a 30 s
            // wait exceeds the 18 s left, so the attempt stops with RateLimitedException instead
            // of waiting.
            if (wait > _options.RefreshTimeout - Stopwatch.GetElapsedTime(started))
            {
                throw new RateLimitedException(wait);
            }

            // Cancelled by the renewal's budget or by disposal, which AttemptRefreshAsync then
            // reports as a timeout or as closing.
            await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Holds back every further renewal until the identity service's pause has passed.</summary>
    private void Hold(TimeSpan wait)
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            // Keeps the later of the existing and the new end, so a short pause never cuts a
            // longer one.
            if (now + wait > _retryAfterUntil)
            {
                _retryAfterUntil = now + wait;
            }
        }
    }

    /// <summary>
    /// Returns the renewed tokens when the sign-in is unchanged, otherwise whatever is current now,
    /// which is null after a sign-out.
    /// </summary>
    private OidcTokens? Adopt(OidcTokens renewed, int generation)
    {
        lock (_gate)
        {
            if (_generation != generation)
            {
                // Signed out (or replaced by another sign-in) while the request was in flight.
                return _tokens;
            }

            _tokens = renewed;
            // The cooldown end is left as it is; it has no effect once the failure is cleared.
            _lastFailure = null;
        }

        // Saved outside the lock, after the in-memory tokens have already been switched; if the
        // sign-in changed meanwhile, the store is brought in line with the current state again.
        Persist(renewed);
        OidcTokens? current;
        while (true)
        {
            lock (_gate)
            {
                if (_generation == generation)
                {
                    break;
                }

                generation = _generation;
                current = _tokens;
            }

            if (current is null)
            {
                DeleteFromStore();
            }
            else
            {
                Persist(current);
            }
        }

        return renewed;
    }

    /// <summary>
    /// Acts only if the generation still matches; otherwise a newer sign-in or sign-out has already
    /// taken its place, and nothing is deleted or raised.
    /// </summary>
    private void EndSignIn(int generation, SignedOutNotice notice)
    {
        lock (_gate)
        {
            if (_generation != generation)
            {
                return;
            }

            _tokens = null;
            // Bumped so that no renewal of this sign-in can adopt tokens afterwards.
            _generation++;
            _lastNotice = notice;
        }

        DeleteFromStore();
        Raise(notice);
    }

    private void Persist(OidcTokens tokens)
    {
        try
        {
            _store.Save(tokens);
            // A successful save clears any earlier problem, including a failed read or delete.
            Volatile.Write(ref _persistenceProblem, null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Losing the stored state delays the next sign-in; forgetting the session does not.
            Volatile.Write(ref _persistenceProblem, "The sign-in could not be stored: " + ex.GetType().Name + ". It lasts until this program is closed.");
        }
    }

    private void DeleteFromStore()
    {
        try
        {
            _store.Delete();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Volatile.Write(ref _persistenceProblem, "The stored sign-in could not be deleted: " + ex.GetType().Name + ".");
        }
    }

    private void Raise(SignedOutNotice notice)
    {
        // Read once into a local, so handlers added or removed meanwhile do not change this round.
        var subscribers = SignedOut;

        if (subscribers is null)
        {
            return;
        }

        // Each handler is called on its own, so one that throws does not keep the others from
        // hearing about the sign-out.
        foreach (var subscriber in subscribers.GetInvocationList().Cast<Action<SignedOutNotice>>())
        {
            try
            {
                subscriber(notice);
            }
            catch (Exception)
            {
                // A host's own handler failing must not end the sign-in.
            }
        }
    }

    /// <summary>A copy of a remembered failure, so every caller raises its own exception instance.</summary>
    private static TokenRefreshException Describe(TokenRefreshException failure)
    {
        // The remembered failure becomes the inner exception, so its cause stays reachable from
        // every copy.
        return new TokenRefreshException(failure.Message, failure.Error, failure.RetryAfter, failure);
    }
}
