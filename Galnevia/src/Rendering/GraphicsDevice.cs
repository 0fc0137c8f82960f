/*
 * Hands out one lazily made Direct3D card to windows, offscreen drawing and decoding, and decides
 * when it goes away. Callers take a Hold while they use Current. When the last hold ends, LetGo
 * starts a rest timer carrying a token that Rest compares, so any hold taken in the meantime
 * cancels the release. A changed preference or a lost card clears _instance, and the next read of
 * Current makes a new card with the next generation, which decoders compare in IsLost. Replaced
 * cards are disposed later through Retire, failed attempts are throttled by RetryAfter, and the
 * reasons from TurnOff and DisableDecoding block handing out or decoding until their handle is
 * disposed.
 */
using Galnevia.Client.Core;
using Galnevia.Media;
using Vortice.Direct2D1;

namespace Galnevia.Client.Rendering;

/// <summary>
/// The one graphics card the client draws with, shared by every window, the offscreen renderer
/// and decoding.
/// 
/// It lets the card go when nobody has held it for a while and makes a new one, with a higher
/// generation, the next time it is asked for. A card that could not be made is not tried again
/// until a short while has passed.
/// </summary>
internal sealed class GraphicsDevice : IVideoDeviceSource
{
    /// <summary>
    /// Guards every mutable field below. Rest, Retire and LetGoOf dispose cards only after leaving
    /// it, so a slow Dispose never blocks readers of Current.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Cards reported lost; the last few of them are kept instead of being released at once.
    /// </summary>
    private readonly Queue<GraphicsInstance> _retired = new();
    /// <summary>
    /// Why the last attempt to make a card failed; empty when it did not.
    /// </summary>
    private string _failure = string.Empty;
    /// <summary>
    /// Why decoding was turned off; empty while it is allowed.
    /// </summary>
    private string _decodingOff = string.Empty;
    /// <summary>
    /// How long to wait after a failed attempt before a card is made again.
    /// </summary>
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(10);
    /// <summary>
    /// How long a card nobody holds is kept before it is let go; also how long a replaced card
    /// stays before it is released.
    /// </summary>
    private static readonly TimeSpan RestAfter = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The search for the adapters decoding may use, run once on the thread pool.
    /// </summary>
    private static readonly Lazy<Task<DecodingCards>> DecodingFound =
        new(() => Task.Run(FindDecodingCards));
    /// <summary>
    /// Gives the card back when disposed.
    /// </summary>
    private sealed class TurnedOff(GraphicsDevice owner) : IDisposable
    {
        public void Dispose()
        {
            // Clears whatever reason is set at that time, including one given by a later TurnOff
            // call.
            lock (owner._gate)
                owner._off = string.Empty;
        }
    }

    /// <summary>Ends one hold on the card, once.</summary>
    private sealed class Held(GraphicsDevice owner) : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // The exchange makes a second Dispose of the same handle do nothing, so _holds drops
            // exactly once per Hold.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                owner.LetGo();
        }
    }

    /// <summary>Allows decoding again when disposed.</summary>
    private sealed class DecodingAllowedAgain(GraphicsDevice owner) : IDisposable
    {
        public void Dispose()
        {
            // Clears the reason outright, not only the one this handle's call set.
            lock (owner._gate)
                owner._decodingOff = string.Empty;
        }
    }

    /// <summary>The client app's card, shared by every window, the offscreen renderer and decoding.</summary>
    public static GraphicsDevice Shared { get; } = new();

    /// <summary>
    /// Which adapters decoding may use, found once.
    /// </summary>
    public static Task<DecodingCards> DecodingCardsAsync() => DecodingFound.Value;

    /// <summary>
    /// The spatial upscalers available on the client's card, checked while the card is held.
    /// </summary>
    public static Task<IReadOnlyList<VideoUpscaler>> SpatialUpscalersAsync() =>
        Task.Run(async () =>
        {
            // The hold keeps Rest from disposing the card while the capability check still uses
            // it; it ends when the task ends.
            using var _ = Shared.Hold();
            return await SpatialUpscalerCapabilities.For(Shared.Current).ConfigureAwait(false);
        });

    /// <summary>
    /// Why each unavailable spatial upscaler is left out.
    /// </summary>
    public static Task<IReadOnlyDictionary<VideoUpscaler, string>> SpatialUpscalerReasonsAsync() =>
        Task.Run(async () =>
        {
            using var _ = Shared.Hold();
            return await SpatialUpscalerCapabilities.ReasonsFor(Shared.Current).ConfigureAwait(false);
        });

    private static DecodingCards FindDecodingCards()
    {
        // Any failure of the search other than running out of memory becomes an empty list and
        // null, so the Lazy task never ends faulted.
        try
        {
            return GraphicsInstance.FindDecodingCards();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // losing the ability to use one card must not take the picture with it
            return new DecodingCards(Array.Empty<string>(), null);
        }
    }

    /// <summary>
    /// The adapter the user asked for, or null to leave the choice to the system.
    /// </summary>
    public string? Preferred
    {
        get
        {
            lock (_gate)
                return _preferred;
        }
    }

    /// <summary>
    /// Choose an adapter (null or blank for none). The current card is released after a delay;
    /// while it is held, the switch waits until the last hold ends.
    /// </summary>
    public void Prefer(string? card)
    {
        // Blank means no preference; otherwise surrounding spaces are cut, so " Card A " and "card
        // a" count as the same choice under the case-insensitive check below.
        var wanted = string.IsNullOrWhiteSpace(card) ? null : card.Trim();
        GraphicsInstance? replaceAt;
        lock (_gate)
        {
            if (string.Equals(_preferred, wanted, StringComparison.OrdinalIgnoreCase))
                return;
            _preferred = wanted;
            // while the card is held, it is replaced when the last hold ends
            if (_holds > 0)
            {
                // LetGo reads this flag when _holds reaches zero and retires the card then,
                // instead of resting it.
                _replaceAtLetGo = true;
                return;
            }
            // Cleared under the lock so that the next Current makes a card for the new preference;
            // the old card is retired outside the lock.
            replaceAt = _instance;
            _instance = null;
        }
        Retire(replaceAt);
    }

    /// <summary>Generation of the most recently made card.</summary>
    public long Generation
    {
        get { lock (_gate) return _generation; }
    }

    /// <summary>
    /// Why no card could be made, or empty.
    /// </summary>
    public string Failure
    {
        get { lock (_gate) return _failure; }
    }

    /// <summary>
    /// The card, made on demand - or null while it is turned off, or when none could be made a
    /// short while ago.
    /// </summary>
    public GraphicsInstance? Current
    {
        get
        {
            lock (_gate)
            {
                // A TurnOff reason wins over everything, even an existing card, and no card is
                // made while it is set.
                if (_off.Length > 0)
                    return null;
                if (_instance is not null)
                    return _instance;
                // Within RetryAfter of a failure no attempt is made; after that the next read
                // tries again, and the old failure text stays readable through Failure until an
                // attempt succeeds.
                if (_failure.Length > 0 && Environment.TickCount64 - _failedAt < RetryAfter.TotalMilliseconds)
                    return null;
                // Made under the lock, so two readers never both make a card. The generation asked
                // for is one above the last: 3 after a card of generation 2 was lost.
                _instance = GraphicsInstance.TryCreate(_generation + 1, _preferred, out var why);
                if (_instance is null)
                {
                    _failure = "no Direct3D 11 device could be made (" + why + ")";
                    _failedAt = Environment.TickCount64;
                    return null;
                }
                // Generation only moves when a card is made, so a failed attempt leaves it as it
                // was and the next attempt asks for the same number.
                _generation = _instance.Generation;
                _failure = string.Empty;
                return _instance;
            }
        }
    }

    /// <summary>
    /// Tick of the last failed attempt, from Environment.TickCount64; it only matters while
    /// _failure is not empty.
    /// </summary>
    private long _failedAt;

    // ---- being turned off --------------------------------------------------------------

    /// <summary>
    /// The card is not given out while the returned value is held and is back when it is let go.
    /// </summary>
    public IDisposable TurnOff(string reason)
    {
        // A new reason replaces any earlier one. The card itself is kept, only not handed out.
        lock (_gate)
            _off = reason;
        return new TurnedOff(this);
    }

    /// <summary>
    /// Keeps the card from being let go while the returned value is held. When the last hold
    /// ends, the card rests for a while and is released unless someone holds it again.
    /// </summary>
    public IDisposable Hold()
    {
        lock (_gate)
        {
            // Bumping _restToken makes a rest that is already counting down find a different token
            // in Rest and give up, even after this hold ends again.
            _holds++;
            _restToken++;
        }
        return new Held(this);
    }

    // ---- windows -----------------------------------------------------------------------

    /// <summary>Whether this is the card currently handed out.</summary>
    public bool IsCurrent(GraphicsInstance instance)
    {
        // Compared by reference: a card made again on the same adapter is a different object, so a
        // window's old surface is dropped.
        lock (_gate)
            return ReferenceEquals(_instance, instance);
    }

    /// <summary>
    /// Forget a card that stopped working, so that the next request makes a new one.
    /// </summary>
    public void ReportLost(GraphicsInstance instance)
    {
        lock (_gate)
        {
            // Only the card still handed out is forgotten. A second report about a card already
            // replaced, for example from another window that noticed the same loss, changes
            // nothing.
            if (!ReferenceEquals(_instance, instance))
                return;
            _instance = null;
            // The card is not disposed here but later through Retire. It also moves to _retired,
            // where anything beyond the newest four leaves the queue.
            _retired.Enqueue(instance);
            while (_retired.Count > 4)
                _retired.Dequeue();
        }
        Retire(instance);
    }

    /// <summary>
    /// Turn decoding off until the returned value is disposed; the first reason given is kept.
    /// </summary>
    public IDisposable DisableDecoding(string reason)
    {
        lock (_gate)
        {
            // the first fault and the first explanation are the useful ones
            if (_decodingOff.Length == 0)
                _decodingOff = reason;
        }
        return new DecodingAllowedAgain(this);
    }

    /// <summary>
    /// A device to decode on, or the reason there is none.
    /// </summary>
    public bool TryGetDevice(out VideoDevice device, out string reason)
    {
        device = default;
        // Current is read first, so asking for a decoding device also makes the card if none
        // exists yet.
        var card = Current;
        lock (_gate)
        {
            // Reasons are checked in a fixed order: turned off, decoding disabled, no card, card
            // cannot decode. The first that applies is reported.
            if (_off.Length > 0)
            {
                reason = _off;
                return false;
            }
            if (_decodingOff.Length > 0)
            {
                reason = _decodingOff;
                return false;
            }
        }
        if (card is null)
        {
            reason = Failure;
            return false;
        }
        if (!card.CanDecode)
        {
            // A hardware card gets its own problem text; a card that is not hardware is reported
            // as the software rasterizer.
            reason = card.IsHardware
                ? card.AdapterName + " cannot be used for decoding: " + card.DecodeProblem
                : "no graphics card is available, only the software rasterizer";
            return false;
        }
        // The generation travels with the device so that IsLost can later tell a decoder its card
        // was replaced.
        device = new VideoDevice(card.DevicePointer, card.AdapterName, card.Generation);
        reason = string.Empty;
        return true;
    }

    /// <summary>Whether the card a decoder was given is no longer current or has been removed.</summary>
    public bool IsLost(VideoDevice device)
    {
        GraphicsInstance? current;
        lock (_gate)
            current = _instance;
        // No card, or a card of another generation, means the decoder's device was replaced: a
        // decoder given generation 2 is lost once generation 3 is current.
        if (current is null || current.Generation != device.Generation)
            return true;
        if (!current.IsRemoved)
            return false;
        // A removed current card is reported here as well, so a decoder can start the replacement
        // without waiting for a window to notice.
        ReportLost(current);
        return true;
    }
    /// <summary>
    /// Number of live Hold handles; the card is rested or replaced only when LetGo brings this to
    /// zero.
    /// </summary>
    private int _holds;
    /// <summary>
    /// Bumped by every Hold and by every final LetGo. A pending Rest disposes the card only if the
    /// value is still the one it was given.
    /// </summary>
    private long _restToken;
    private bool _replaceAtLetGo;

    /// <summary>
    /// The card Current hands out. It is null until first asked for, and again after a loss, a rest
    /// or a preference change.
    /// </summary>
    private GraphicsInstance? _instance;
    private long _generation;
    private string? _preferred;
    /// <summary>
    /// Not empty while TurnOff is in force; the text is also what TryGetDevice reports as the
    /// reason.
    /// </summary>
    private string _off = string.Empty;
    private void LetGo()
    {
        long token;
        GraphicsInstance? unwanted = null;
        lock (_gate)
        {
            // When two holds end one after the other, the first only drops the count to one and
            // returns.
            _holds--;
            if (_holds > 0)
                return;
            if (_replaceAtLetGo)
            {
                // a different card was chosen while this one was held: replace it now
                _replaceAtLetGo = false;
                unwanted = _instance;
                _instance = null;
            }
            // The token is taken under the lock, so a Hold that arrives before the delay ends
            // makes it stale.
            token = ++_restToken;
        }
        if (unwanted is not null)
        {
            // A replaced card goes through Retire, with its own delay, and no rest timer is
            // started for it.
            Retire(unwanted);
            return;
        }
        // The rest runs on the thread pool after RestAfter; nothing waits for the task.
        _ = Task.Delay(RestAfter).ContinueWith(_ => Rest(token), TaskScheduler.Default);
    }

    /// <summary>
    /// Release the card unless someone held it since the rest began.
    /// </summary>
    private void Rest(long token)
    {
        GraphicsInstance? unwanted;
        lock (_gate)
        {
            // Any hold now, a newer token or no card means the card is in use again or already
            // gone.
            if (_holds > 0 || _restToken != token || _instance is null)
                return;
            unwanted = _instance;
            _instance = null;
        }
        // Disposed at once, unlike in Retire, because nobody held the card for the whole rest.
        LetGoOf(unwanted);
    }

    /// <summary>
    /// Release a replaced card after a delay, so that whatever still uses it can finish.
    /// </summary>
    private static void Retire(GraphicsInstance? instance)
    {
        if (instance is null)
            return;
        // Runs on the thread pool; the caller does not wait for the delay.
        _ = Task.Delay(RestAfter).ContinueWith(_ => LetGoOf(instance), TaskScheduler.Default);
    }

    /// <summary>
    /// Release every GPU object of the card; failures are ignored.
    /// </summary>
    private static void LetGoOf(GraphicsInstance instance)
    {
        try
        {
            // Exceptions other than OutOfMemoryException stop here, so the timer continuation
            // never ends faulted.
            instance.Dispose();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // the card is gone either way; what was holding it should not be brought down too
        }
    }
}
