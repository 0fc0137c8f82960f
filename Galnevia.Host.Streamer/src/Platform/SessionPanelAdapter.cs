/*
 * Drives the session panel on the account's desktop and, when a second window is given, a copy on
 * the Winlogon desktop. It sets their text and turns their clicks and closes into
 * DisconnectPressed and Lost for the session now shown. ShowAsync and HideAsync run as
 * DedicatedThread steps, and both windows read their text through Line, which reads the content
 * and sharing under _gate. Shows and hides of the Winlogon copy are ordered by the _secureCalls
 * number, so a queued show is dropped once a later show or hide is asked for, while _shows lets a
 * hide give way to a newer show. When the Winlogon copy closes mid-session, a TimeProvider timer
 * shows it again, at most MostSecureReshows times per session.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Displays;
using Galnevia.Protocol;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// The small panel for the person at the PC while a session runs.
///
/// The panel itself lives in <see cref="ISessionPanelWindow"/>, which belongs to the platform.
/// This adapter decides what it says and where it is shown: on the desktop of the account and,
/// where a second window is given, on the Winlogon desktop as well, so that the panel can be seen
/// on the lock screen. When the Winlogon copy goes away while a session is still shown, it is
/// shown again a few times, no sooner than <see cref="SecureReshowEvery"/> apart.
/// </summary>
internal sealed class SessionPanelAdapter : ISessionPanel, IDisposable
{
    /// <summary>
    /// How long the first <see cref="ShowAsync"/> of a session waits for the Winlogon copy before
    /// going on without it.
    /// </summary>
    internal static readonly TimeSpan SecureWait = TimeSpan.FromSeconds(1);

    /// <summary>How many times per session the Winlogon window may be shown again after it went away.</summary>
    internal const int MostSecureReshows = 3;

    /// <summary>
    /// The least time between a show of the Winlogon window and the next one that
    /// <see cref="ShowSecureAgainLater"/> orders after it went away.
    /// </summary>
    internal static readonly TimeSpan SecureReshowEvery = TimeSpan.FromSeconds(5);

    private readonly ISessionPanelWindow _window;
    private readonly ISessionPanelWindow? _secure;
    private readonly ILogger _logger;
    /// <summary>
    /// Chooses the language SessionPanelWords uses for both the button and the line.
    /// </summary>
    private readonly bool _russian;
    /// <summary>
    /// Supplies both the elapsed session time in Line and the timers and timestamps of the reshows,
    /// so a test can move time by hand.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly TimeSpan _secureWait;

    /// <summary>Advanced on every show and hide of the Winlogon window, so only the latest call acts on it.</summary>
    private long _secureCalls;

    /// <summary>Counts the shows, so a hide of the Winlogon window is skipped once a newer show came.</summary>
    private long _shows;

    /// <summary>
    /// Non-null from a ShowAsync until the next HideAsync. The click and close handlers raise their
    /// events only while it is set.
    /// </summary>
    private SessionPanelContent? _content;
    private Func<SessionSharing> _sharing = static () => default;
    /// <summary>
    /// Reset by HideAsync, so the Winlogon failure warning appears at most once per session.
    /// </summary>
    private bool _secureFailureSaid;

    /// <summary>Guards the content, the counts and the state of the reshows.</summary>
    private readonly Lock _gate = new();

    /// <summary>The lock the Winlogon window's own calls are under.</summary>
    private readonly Lock _secureGate = new();

    /// <summary>Again on the Winlogon window after it went away: how many have been tried, when the last one was shown, and the order to show again.</summary>
    private int _secureReshows;
    /// <summary>
    /// The TimeProvider timestamp of the last reshow, or null before the first reshow of a session.
    /// ShowSecureAgainLater measures its wait from it.
    /// </summary>
    private long? _secureReshownAt;
    private ITimer? _secureReshow;
    /// <summary>
    /// A fresh object per order, compared by reference, so a timer that fires after being replaced
    /// or forgotten does nothing.
    /// </summary>
    private object? _secureReshowToken;

    /// <summary>One warning that the Winlogon window is given up on, not one a time.</summary>
    private bool _secureGivenUpSaid;

    public SessionPanelAdapter(
        ISessionPanelWindow window, ISessionPanelWindow? secure, ILogger logger)
        : this(window, secure, logger, PlacardAdapter.SpeaksRussian, TimeProvider.System, SecureWait)
    {
    }

    /// <param name="secure">
    /// The same panel on the Winlogon desktop, where the lock screen is. <c>null</c> where there
    /// is none.
    /// </param>
    /// <param name="time">Times the reshows of the Winlogon window, so a test does not wait for them.</param>
    internal SessionPanelAdapter(
        ISessionPanelWindow window, ISessionPanelWindow? secure, ILogger logger, bool russian, TimeProvider time, TimeSpan secureWait)
    {
        // The Winlogon window may be null, but the main window, logger and clock may not.
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _secure = secure;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _russian = russian;
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _secureWait = secureWait;

        _window.DisconnectClicked += OnDisconnectClicked;
        _window.Closed += OnClosed;
        _window.Notice += OnNotice;

        // The Winlogon window gets handlers of its own, which log that the press came from the
        // lock screen and reshow the window on close. Notices from both windows share one handler.
        if (_secure is not null)
        {
            _secure.DisconnectClicked += OnSecureDisconnectClicked;
            _secure.Closed += OnSecureClosed;
            _secure.Notice += OnNotice;
        }
    }

    public event Action<SessionId>? DisconnectPressed;
    public event Action<SessionId, string>? Lost;

    public ValueTask<StepResult> ShowAsync(
        SessionPanelContent content, Func<SessionSharing> sharing, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(sharing);

        return DedicatedThread.RunStep("show panel", () =>
        {
            bool firstShow;
            string button;

            // firstShow is true only for the first show since construction or since the last
            // HideAsync. Only that show makes the step wait for the Winlogon copy. Incrementing
            // _shows here is what lets a hide that is still pending see that a newer show came.
            using (_gate.EnterScope())
            {
                firstShow = _content is null;
                _content = content;
                _sharing = sharing;
                _shows++;
            }

            // The button text is computed once and given to both windows.
            button = SessionPanelWords.Button(_russian);

            try
            {
                // Line is passed as a method rather than a string, so the window gets the current
                // text whenever it calls it.
                _window.Show(Line, button);
            }
            catch (Exception)
            {
                // No Winlogon copy is left behind a panel that did not come up.
                HideSecure();
                // The exception is rethrown after the Winlogon copy is taken down, so the step
                // still fails.
                throw;
            }

            if (!_window.ExcludedFromCapture)
            {
                _logger.LogWarning(
                    "The panel could not be kept out of the pictures of the screen: the client sees it, and cannot press it");
            }

            _logger.LogInformation(
                    "Panel shown for '{Account}' from '{Client}'",
                content.Account ?? "an owner", content.ClientName);

            // Later shows in a session only update the content, so the Winlogon show runs without
            // holding up the step.
            ShowSecure(button, wait: firstShow);

            return StepResult.Success;
        }, cancellationToken);
    }

    public ValueTask<StepResult> HideAsync(CancellationToken cancellationToken)
    {
        return DedicatedThread.RunStep("hide panel", () =>
        {
            long shows;

            // The count is taken in the same scope the content is forgotten in, so the hide of the
            // Winlogon copy below can tell whether a newer show came after it.
            using (_gate.EnterScope())
            {
                // With the content cleared, a click or close that arrives after this point raises
                // no event.
                _content = null;
                _sharing = static () => default;
                _secureFailureSaid = false;

                // A pending reshow of the Winlogon copy belongs to the session that is going.
                ForgetSecureReshows();
                shows = _shows;
            }

            try
            {
                // The finally makes sure the Winlogon copy is asked to go even when hiding the
                // main window throws.
                _window.Hide();
            }
            finally
            {
                // The Winlogon window is asked to go whenever the other one is, unless a newer
                // show came in the meantime.
                HideSecure(shows);
            }

            return StepResult.Success;
        }, cancellationToken);
    }

    public void Dispose()
    {
        // Under the gate, the pending reshow is dropped before the windows are disposed. A reshow
        // whose token check runs afterwards finds no token and returns.
        using (_gate.EnterScope())
        {
            ForgetSecureReshows();
        }

        _window.Dispose();
        _secure?.Dispose();
    }

    /// <summary>
    /// What the panel says: the words for the content and sharing last given to
    /// <see cref="ShowAsync"/> and how long the session has gone on, or nothing when no panel is
    /// shown. Both windows read it.
    /// </summary>
    internal string Line()
    {
        SessionPanelContent? content;
        Func<SessionSharing> sharing;

        using (_gate.EnterScope())
        {
            // The content and sharing are read in one scope so they come from the same show. The
            // sharing delegate is then called outside the lock.
            content = _content;
            sharing = _sharing;
        }

        // The elapsed time is now minus content.Since. For example, a session that began 90
        // seconds ago gives 1:30.
        return content is null ? string.Empty : SessionPanelWords.Line(content, sharing(), _time.GetUtcNow() - content.Since, _russian);
    }

    /// <summary>
    /// Shows the panel on the Winlogon desktop as well, where there is such a window. When
    /// <paramref name="wait"/>, the step waits up to the bound it was given for the show;
    /// otherwise the show is left to its own thread.
    /// </summary>
    private void ShowSecure(string button, bool wait)
    {
        if (_secure is null)
        {
            return;
        }

        // The show takes a new call number before it is queued, so any show queued earlier now
        // holds a stale number and does nothing when it runs.
        long call = Interlocked.Increment(ref _secureCalls);
        Task<bool> show = DedicatedThread.Run("show panel on Winlogon", () => ShowSecureNow(_secure, call, button));

        if (wait)
        {
            // The wait has a bound, but the show keeps running on its own thread when the bound
            // passes. With the default SecureWait, a show that takes 3 s leaves the step after 1
            // s.
            if (!show.Wait(_secureWait))
            {
                _logger.LogInformation(
                    "The panel on the Winlogon desktop is still coming up; the session does not wait for it");
            }
        }
        else if (!show.IsCompleted)
        {
            _logger.LogInformation(
                "The panel on the Winlogon desktop is shown again on a thread of its own; the step does not wait for it");
        }
    }

    /// <summary>
    /// Shows the Winlogon window, unless a newer show or hide of it has been asked for since
    /// <paramref name="call"/>. False when it was not shown.
    /// </summary>
    private bool ShowSecureNow(ISessionPanelWindow secure, long call, string button)
    {
        bool excluded;

        using (_secureGate.EnterScope())
        {
            // The number is checked under _secureGate, the same lock HideSecure hides under, so a
            // show and a hide never act on the window at once. For example, a show holding call 4
            // finds 5 after a hide bumps it, and returns false.
            if (Interlocked.Read(ref _secureCalls) != call)
            {
                return false;
            }

            try
            {
                secure.Show(Line, button);
                excluded = secure.ExcludedFromCapture;
            }
            catch (Exception error)
            {
                // The failure is reported once per session, and the false result lets
                // ShowSecureAgain order another try.
                SaySecureFailure(error.Message);
                return false;
            }
        }

        _logger.LogInformation("Panel shown on the Winlogon desktop as well");

        if (!excluded)
        {
            _logger.LogWarning(
                "The panel on the Winlogon desktop could not be kept out of the pictures of the screen: the client sees it there, and cannot press it");
        }

        return true;
    }

    /// <summary>
    /// Takes the Winlogon window down and makes every earlier show of it that has not yet run do
    /// nothing. With <paramref name="shows"/>, the window is left as it is when a newer show came
    /// after the hide was asked for.
    /// </summary>
    private void HideSecure(long? shows = null)
    {
        if (_secure is null)
        {
            return;
        }

        using (_gate.EnterScope())
        {
            // The comparison with _shows happens under the same gate as ShowAsync's increment. A
            // hide that recorded 7 does nothing once a show has moved the count to 8.
            if (shows is { } wanted && _shows != wanted)
            {
                return;
            }

            // Bumping the number turns every show queued before this hide into a no-op.
            Interlocked.Increment(ref _secureCalls);
        }

        using (_secureGate.EnterScope())
        {
            // The count is checked again under the window's lock, because a show may have come
            // between the two scopes.
            if (shows is { } wanted && Interlocked.Read(ref _shows) != wanted)
            {
                return;
            }

            _secure.Hide();
        }
    }

    /// <summary>
    /// Says a copy of the window could not be shown on the Winlogon desktop — once per session.
    /// </summary>
    private void SaySecureFailure(string error)
    {
        // The flag is set under the gate, but the warning is written outside it.
        using (_gate.EnterScope())
        {
            if (_secureFailureSaid)
            {
                return;
            }

            _secureFailureSaid = true;
        }

        _logger.LogWarning(
            "The panel could not be shown on the Winlogon desktop ({Error}): the session goes on with the panel on the Default desktop only",
            error);
    }

    private SessionPanelContent? Content()
    {
        using (_gate.EnterScope())
        {
            return _content;
        }
    }

    private void OnDisconnectClicked(SessionPanelPressSource source)
    {
        // A click while no session is shown raises nothing. The session id comes from the content
        // captured under the gate.
        if (Content() is { } content)
        {
            _logger.LogInformation("The person at the PC pressed Disconnect on the panel ({Source})", source.Text);
            DisconnectPressed?.Invoke(content.SessionId);
        }
    }

    private void OnSecureDisconnectClicked(SessionPanelPressSource source)
    {
        if (Content() is { } content)
        {
            _logger.LogInformation(
                "The person at the PC pressed Disconnect on the panel on the Winlogon desktop ({Source})", source.Text);
            DisconnectPressed?.Invoke(content.SessionId);
        }
    }

    private void OnClosed(string why)
    {
        if (Content() is { } content)
        {
            // Only the Winlogon copy is reshown. A close of this window is reported as Lost for
            // the current session.
            Lost?.Invoke(content.SessionId, why);
        }
    }

    private void OnSecureClosed(string why)
    {
        if (Content() is { } content)
        {
            _logger.LogWarning("The panel on the Winlogon desktop went away ({Why})", why);

            // Left gone, the lock screen would show no panel for the rest of the session.
            ShowSecureAgainLater();
        }
    }

    /// <summary>
    /// Orders the Winlogon window to be shown again while a session is shown, no sooner than
    /// <see cref="SecureReshowEvery"/> after its last show, replacing an order already given.
    /// After <see cref="MostSecureReshows"/> tries it gives up and says so once.
    /// </summary>
    private void ShowSecureAgainLater()
    {
        object? token;

        using (_gate.EnterScope())
        {
            // With no session shown, or no Winlogon window, nothing is ordered.
            if (_content is null || _secure is null)
            {
                return;
            }

            if (_secureReshows < MostSecureReshows)
            {
                // The wait is SecureReshowEvery minus the time since the last reshow. A reshow 2 s
                // ago gives 3 s. One 7 s ago gives -2 s, which is clamped to zero below. With no
                // reshow yet, the wait is zero.
                TimeSpan wait = _secureReshownAt is { } shownAt
                    ? SecureReshowEvery - _time.GetElapsedTime(shownAt)
                    : TimeSpan.Zero;
                token = new object();

                // Replacing the timer and token means a callback of the older order that has
                // already fired fails the token check.
                _secureReshow?.Dispose();
                _secureReshowToken = token;
                // A one-shot timer: the due time is the wait and there is no period.
                _secureReshow = _time.CreateTimer(
                    _ => ShowSecureAgain(token),
                    null,
                    wait > TimeSpan.Zero ? wait : TimeSpan.Zero,
                    Timeout.InfiniteTimeSpan);
                return;
            }

            // Once the tries are used up, later closes only log the give-up warning, and only once
            // per session.
            if (_secureGivenUpSaid)
            {
                return;
            }

            _secureGivenUpSaid = true;
        }

        _logger.LogWarning(
            "The panel on the Winlogon desktop went away after {Tries} tries to show it again: the adapter gives up, and the session goes on with the panel on the Default desktop only",
            MostSecureReshows);
    }

    /// <summary>
    /// The order <see cref="ShowSecureAgainLater"/> gave, coming due — unless another was given
    /// after it, or it has been taken back since. The count goes up whether the show works or not.
    /// </summary>
    private void ShowSecureAgain(object token)
    {
        int tries;
        long call;

        using (_gate.EnterScope())
        {
            // The order acts only if it is still the latest, no Forget has run since, and a
            // session is still shown.
            if (!ReferenceEquals(token, _secureReshowToken) || _content is null || _secure is null)
            {
                return;
            }

            // Clearing the timer and token keeps this order from acting twice.
            ForgetSecureReshow();
            // The try is counted before the show, so failed shows use up tries too. The third try
            // sets the count to 3, and the next close takes the give-up branch.
            tries = ++_secureReshows;
            _secureReshownAt = _time.GetTimestamp();
            // A new call number makes this show supersede any show still queued.
            call = Interlocked.Increment(ref _secureCalls);
        }

        _logger.LogInformation(
            "The panel on the Winlogon desktop is shown again ({Attempt} of {Most})",
            tries,
            MostSecureReshows);

        // ShowSecureNow returns false both for a stale number and for a failed show. Rereading the
        // number tells them apart: a retry is ordered only when this call is still the latest.
        if (!ShowSecureNow(_secure, call, SessionPanelWords.Button(_russian))
            && Interlocked.Read(ref _secureCalls) == call)
        {
            // The show failed and nothing newer was asked of the window since: try again later.
            ShowSecureAgainLater();
        }
    }

    private void ForgetSecureReshow()
    {
        _secureReshow?.Dispose();
        _secureReshow = null;
        _secureReshowToken = null;
    }

    /// <summary>
    /// Forgets a pending reshow of the Winlogon window and restarts the count for the next
    /// session. Called under the gate.
    /// </summary>
    private void ForgetSecureReshows()
    {
        // Clears the pending order, the try count, the last-reshow time and the give-up flag, so
        // the next session starts with the full number of tries.
        ForgetSecureReshow();
        _secureReshows = 0;
        _secureReshownAt = null;
        _secureGivenUpSaid = false;
    }

    private void OnNotice(SessionPanelNotice notice)
    {
        // The notice's Warning flag picks the log level. The text is logged as a structured value.
        if (notice.Warning)
        {
            _logger.LogWarning("{Notice}", notice.Text);
        }
        else
        {
            _logger.LogInformation("{Notice}", notice.Text);
        }
    }
}
