/*
 * Feeds a virtual microphone from a PCM source on a background thread of its own. Start fills the
 * device buffer, starts the stream and launches Run. Run waits on the device's buffer-ready event,
 * a stop event and a wake event, and on each beat tops the buffer up to the target level through
 * Fill and FillFromSource. Flush only counts an ask and wakes the thread; Run compares that count
 * with what it has handled and carries out a Drop on its own thread. Pull counters sit behind one
 * lock so Statistics returns a consistent snapshot, and either Run's exit or Dispose closes the
 * stream.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Galnevia.Audio;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// Keeps one clock pulling from the source for as long as the feed is
/// open, on a thread of its own, so that nobody is waiting when Windows
/// asks.
/// </summary>
public sealed class FeedPlayer : IDisposable
{
    /// <summary>
    /// State only moves forward: New to Running in Start, and to Stopped from Close or Dispose;
    /// nothing goes back to New, so a player starts at most once.
    /// </summary>
    private const int New = 0;
    private const int Running = 1;
    private const int Stopped = 2;

    private readonly IFeedClient _client;
    private readonly IPcmSource _source;
    private readonly Action<Exception> _onFailed;
    private readonly FeedPlayerOptions _options;
    private readonly int _targetFrames;

    private readonly ManualResetEventSlim _stop = new(false);
    /// <summary>
    /// _stop stays set once Dispose signals it, while _wake resets itself, so several Flush calls
    /// made before the thread wakes give one beat.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);

    private readonly object _statisticsGate = new();
    private readonly FeedFill _fill;

    private Thread? _thread;
    private int _state = New;
    private volatile bool _stopRequested;

    private int _flushes;
    private int _resets;

    // written during a pull, read right away in the same pull
    private int _pullGeneration;
    private bool _pullSilent;

    private long _pulls, _frames, _silentPulls, _slowPulls, _longestPullTicks, _lateFills, _sourceErrors;

    public FeedPlayer(
        IFeedClient client, IPcmSource source, Action<Exception> onFailed,
        FeedPlayerOptions? options = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _onFailed = onFailed ?? throw new ArgumentNullException(nameof(onFailed));
        _options = options ?? new FeedPlayerOptions();

        ArgumentOutOfRangeException.ThrowIfNegative(_options.TargetFrames);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_options.WaitTimeout, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_options.StallLimit, TimeSpan.Zero);

        // A TargetFrames of 0 means the whole device buffer; any other value is capped by it, so
        // 2000 asked with a 1440-frame buffer keeps 1440.
        _targetFrames = _options.TargetFrames > 0
            ? Math.Min(_options.TargetFrames, client.BufferFrames)
            : client.BufferFrames;
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_targetFrames, 0);

        // The delegate is created once here, so each Render reuses it instead of converting the
        // method group again.
        _fill = FillFromSource;
    }

    /// <summary>True while the thread pulls.</summary>
    public bool IsRunning => Volatile.Read(ref _state) == Running;

    /// <summary>
    /// Starts: fills the stream with what there is, opens it, and hands the
    /// clock to the thread — all before returning. Throws if it was started
    /// before or is closed.
    /// </summary>
    public void Start()
    {
        // The compare-exchange lets only the first Start on a New player go on; a second Start, or
        // one after Dispose, throws.
        if (Interlocked.CompareExchange(ref _state, Running, New) != New)
            throw new InvalidOperationException("The feed was started before, or is closed.");

        try
        {
            // Filling before the client starts gives the stream sound at its first period instead
            // of an empty buffer; isLate is false because no beat was missed.
            Fill(isLate: false);
            _client.Start();

            _thread = new Thread(Run)
            {
                IsBackground = true,
                Name = "Galnevia microphone feed",
            };
            _thread.Start();
        }
        catch
        {
            // Any failure here leaves the player Stopped and the client disposed, so the player
            // cannot be started again.
            Close();
            throw;
        }
    }

    /// <summary>
    /// Asks for a drop of what is waiting. Only wakes the thread: the drop
    /// is carried out on its clock, and every ask is counted as a flush.
    /// </summary>
    public void Flush()
    {
        // Asks made while the player is not Running are ignored and not counted.
        if (Volatile.Read(ref _state) != Running) return;

        Interlocked.Increment(ref _flushes);
        _wake.Set();
    }

    /// <summary>What the clock has done, from a snapshot.</summary>
    public FeedStatistics Statistics()
    {
        // Taking the same lock as Fill keeps the pull counters consistent with each other.
        lock (_statisticsGate)
        {
            return new FeedStatistics(
                _pulls, _frames, _silentPulls, _slowPulls,
                TimeSpan.FromTicks(_longestPullTicks),
                _lateFills, Volatile.Read(ref _flushes), Volatile.Read(ref _resets), _sourceErrors,
                _client.BufferFrames, _client.PeriodFrames);
        }
    }

    /// <summary>
    /// Ends and closes the stream. Usable even if the player was never
    /// started or has failed. If the thread is stuck inside a pull, it gives
    /// it a moment and leaves it behind, which closes the stream as it gets
    /// out; Disposing never hangs.
    /// </summary>
    public void Dispose()
    {
        Thread? thread = _thread;

        // The exchange makes a second Dispose, or one made after Run has already closed the
        // stream, return at once.
        if (Interlocked.Exchange(ref _state, Stopped) == Stopped) return;

        _stopRequested = true;
        _stop.Set();

        // With no thread nothing else will close the client, so it is disposed here.
        if (thread is null)
        {
            _client.Dispose();
            return;
        }

        // Join is skipped on the feed's own thread, for example from the failure handler, where
        // waiting on itself could never finish; after the timeout the thread still closes the
        // client in its finally.
        if (thread != Thread.CurrentThread && !thread.Join(_options.EndTimeout))
            Log("the thread of the feed did not end in time and is left behind; it closes the stream when it gets out of the source");
    }

    private void Run()
    {
        using var priority = _options.UseAudioPriority ? AudioThreadPriority.Enter("Audio") : null;

        // WaitAny returns the index of the signalled handle: 0 when the device asks, 1 on stop, 2
        // on wake.
        WaitHandle[] beats = [_client.BufferReady, _stop.WaitHandle, _wake];
        int handled = 0;
        long since = Stopwatch.GetTimestamp();
        Exception? failure = null;

        try
        {
            while (true)
            {
                int beat = WaitHandle.WaitAny(beats, _options.WaitTimeout);

                // Checking the flag after every wait means a stop is seen even when another handle
                // won the wait.
                if (_stopRequested) break;

                // Only a device beat or a drop resets the stall clock; timeouts do not. With the
                // defaults of 100 ms waits and a 5 s limit, about fifty empty waits in a row end
                // the stream.
                if (beat == 0)
                    since = Stopwatch.GetTimestamp();
                else if (beat == WaitHandle.WaitTimeout
                         && Stopwatch.GetElapsedTime(since) >= _options.StallLimit)
                    throw new TimeoutException(
                        $"Windows has not asked for sound for {_options.StallLimit.TotalSeconds:0.#} s: the stream is dead");

                // Comparing counts instead of flags folds several Flush calls into one Drop, while
                // each call still counts as a flush.
                int asked = Volatile.Read(ref _flushes);
                if (asked != handled)
                {
                    handled = asked;
                    Drop();
                    since = Stopwatch.GetTimestamp();
                }

                // Fill runs on every beat, timeouts and wakes included; it writes nothing when the
                // buffer is already at its target.
                Fill(isLate: true);
            }
        }
        catch (Exception exception) when (!_stopRequested) { failure = exception; }
        catch (Exception) { }
        finally { Close(); }

        // The handler runs after Close, so it sees a closed stream, and its own exceptions are
        // only logged.
        if (failure is not null)
        {
            Log($"the stream failed: {failure.GetType().Name}: {failure.Message}");
            try { _onFailed(failure); }
            catch (Exception exception)
            {
                Log($"the handler of the failure threw: {exception.GetType().Name}: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Throws away what was waiting and starts over: stops and resets the
    /// stream, fills it once and starts it again.
    /// </summary>
    private void Drop()
    {
        // The stream is stopped before the reset discards its queued frames, and it is filled once
        // before restarting so it does not start on an empty buffer.
        _client.Stop();
        _client.Reset();
        Fill(isLate: false);
        _client.Start();

        Interlocked.Increment(ref _resets);
    }

    private void Fill(bool isLate)
    {
        // Example: with a target of 960 and padding of 100, 860 frames are fillable; with a
        // 480-frame period the late threshold is 720, so this counts as a late fill. A padding of
        // 400 gives 560, which is not late.
        int padding = _client.GetPaddingFrames();
        int fillable = _targetFrames - padding;
        if (fillable <= 0) return;

        int period = _client.PeriodFrames;
        if (isLate && period > 0 && fillable > period + period / 2)
        {
            lock (_statisticsGate) _lateFills++;
        }

        // Recording the flush count before Render lets FillFromSource notice a Flush that arrives
        // during the pull.
        _pullGeneration = Volatile.Read(ref _flushes);

        long started = Stopwatch.GetTimestamp();
        _client.Render(fillable, _fill);
        TimeSpan elapsed = Stopwatch.GetElapsedTime(started);

        lock (_statisticsGate)
        {
            _pulls++;
            // Frames counts what was asked of the source, even when that came out silent.
            _frames += fillable;

            if (_pullSilent) _silentPulls++;
            if (elapsed > _options.SlowPull) _slowPulls++;

            _longestPullTicks = Math.Max(_longestPullTicks, elapsed.Ticks);
        }
    }

    /// <summary>
    /// Fills a pull from the source, remembering whether it came out
    /// silent. A source that throws gives silence and the miss is counted;
    /// a pull overtaken by a flush gives silence as well.
    /// </summary>
    private void FillFromSource(Span<short> samples)
    {
        // A throwing source becomes silence instead of ending the feed.
        try { _source.Read(samples); }
        catch (Exception)
        {
            samples.Clear();
            lock (_statisticsGate) _sourceErrors++;
        }

        // A Flush during this pull makes these samples stale, so they are zeroed, and Run drops
        // the buffer on its next beat.
        if (Volatile.Read(ref _flushes) != _pullGeneration)
            samples.Clear();

        // A pull counts as silent when every sample is zero, including after either clearing
        // above.
        _pullSilent = samples.IndexOfAnyExcept((short)0) < 0;
    }

    private void Close()
    {
        // Setting Stopped first makes IsRunning false and Flush ignore asks before the client is
        // disposed.
        Volatile.Write(ref _state, Stopped);

        // A failing Stop is ignored so that Dispose still runs.
        try { _client.Stop(); }
        catch (Exception) { }

        try { _client.Dispose(); }
        catch (Exception exception)
        {
            Log($"the stream could not be closed: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private void Log(string line)
    {
        // A throwing log sink is ignored, so logging never breaks the feed or Dispose.
        try { _options.Log?.Invoke(line); }
        catch (Exception) { }
    }
}

/// <summary>What the feed has done so far.</summary>
public readonly record struct FeedStatistics(
    long Pulls,
    long Frames,
    long SilentPulls,
    long SlowPulls,
    TimeSpan LongestPull,
    long LateFills,
    int Flushes,
    int Resets,
    long SourceErrors,
    int BufferFrames,
    int PeriodFrames);

/// <summary>
/// The constructor requires TargetFrames to be zero or more, and WaitTimeout and StallLimit to be
/// above zero.
/// </summary>
public sealed record FeedPlayerOptions
{
    /// <summary>
    /// The level of the buffer that is kept, in frames; 0 for all there is.
    /// </summary>
    public int TargetFrames { get; init; }

    /// <summary>
    /// How long a wait lasts without Windows asking and without a drop.
    /// </summary>
    public TimeSpan WaitTimeout { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// How long Windows may go without asking before the stream is judged
    /// dead.
    /// </summary>
    public TimeSpan StallLimit { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// What a pull must not exceed: more than this, and it is counted as slow.
    /// </summary>
    public TimeSpan SlowPull { get; init; } = TimeSpan.FromMilliseconds(5);

    /// <summary>How long the stop waits for its thread to finish.</summary>
    public TimeSpan EndTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Whether the thread asks Windows for audio thread priority.
    /// </summary>
    public bool UseAudioPriority { get; init; } = true;

    /// <summary>
    /// Where the stream writes its diagnostic lines. Written from the feed's
    /// thread and from the one that disposes it: it must be safe in both.
    /// </summary>
    public Action<string>? Log { get; init; }
}
