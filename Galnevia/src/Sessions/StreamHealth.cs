/*
 * Maps a stream reading, an optional network verdict and a mouse reading to a LiveAdvice holding a
 * bar state, an observation and an optional action. It also keeps an indicator that decides when
 * that advice is shown. Describe picks a message for each stream condition, Video adds a
 * stale-statistics note, and For may wrap the video text in an offline or weak Wi-Fi message that
 * carries an action. LiveIndicator.Refresh pulls readings from the SessionBar delegates, rebuilds
 * the advice only when its inputs change, and closes the panel when the stream restarts or the
 * advice loses its action. Tone, pulse intensity and refresh interval all depend on whether the
 * current advice carries an action.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Localization;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>
/// One sentence that a person can repeat without knowing the frame pipeline. The observation is
/// copied from the latest consistent snapshot; the action is shown only when this module believes
/// another person may be able to change the connection or client.
/// </summary>
public sealed record LiveAdvice(BarState State, string Observation, string? Action = null)
{
    /// <summary>
    /// Only this method attaches an Action, because Describe, Video and Mouse never set one. So
    /// actionable advice, and with it a coloured tone in LiveIndicator, comes only from the offline
    /// and weak Wi-Fi branches.
    /// </summary>
    internal static LiveAdvice For(LiveStreamReading? reading, LiveNetworkIssue issue)
    {
        // The video advice is built first so that every early return and the Wi-Fi sentence reuse
        // its observation, including any stale-statistics suffix.
        LiveAdvice video = Video(reading);
        // A null reading keeps the plain video advice, and so does an interval of zero, a negative
        // interval, NaN or anything above 2500 ms, since the range pattern is false for all of
        // them.
        if (reading is null || !(reading.IntervalMs is > 0d and <= 2500d))
            return video;
        // The offline message needs both the stream and the network verdict to say Disconnected.
        // If only one says so, the code falls through and ends with the plain video advice.
        if (reading.Condition == StreamCondition.NoReply && issue == LiveNetworkIssue.Disconnected)
        {
            return new(
                BarState.Bad,
                Tr.T("This device is offline. The session has stopped responding."),
                Tr.T("Reconnect this device to the network."));
        }
        // Wi-Fi is blamed only for a WeakWifi verdict with consistent counts: at least one frame,
        // no negative counts, and no more incomplete frames than frames.
        if (issue != LiveNetworkIssue.WeakWifi ||
            reading.Frames <= 0 || reading.Missing < 0 || reading.Incomplete < 0 ||
            reading.Incomplete > reading.Frames)
        {
            return video;
        }
        // Because && binds tighter than ||, there are two alternatives. One is incomplete or
        // missing frames that were actually counted. The other is a burst with at least one burst
        // and a known gap from 80 ms up to but not including 2000 ms. Other conditions, such as
        // Latency, keep the video advice even on weak Wi-Fi.
        bool affected =
            reading.Condition == StreamCondition.Loss &&
                (reading.Missing > 0 || reading.Incomplete > 0) ||
            reading.Condition == StreamCondition.Burst && reading.Bursts > 0 &&
                reading.BurstGapMs is { } gap && gap >= 80 && gap < 2000;
        if (!affected)
            return video;
        // For incomplete frames, a combined count of 3 or more is Bad: 2 incomplete plus 1 missing
        // is Bad, while 1 plus 1 stays Lowered. For bursts, a gap of 300 ms or more is Bad, so 250
        // ms stays Lowered. The double cast keeps the sum from overflowing int.
        bool serious = reading.Condition == StreamCondition.Loss
            ? (double)reading.Incomplete + reading.Missing >= 3
            : reading.BurstGapMs >= 300;
        return new(
            serious ? BarState.Bad : BarState.Lowered,
            Tr.F("The Wi-Fi signal on this device is weak. {0}", video.Observation),
            Tr.T("Move closer to the Wi-Fi access point or connect this device by cable."));
    }

    public static LiveAdvice Video(LiveStreamReading? r)
    {
        var advice = Describe(r);
        // Describe handles null itself, and a reading without stale display statistics gets its
        // description unchanged.
        if (r is null || !r.DisplayStatisticsStale)
            return advice;
        string stale = Tr.T("Display statistics are out of date");
        // For these conditions the description is dropped and only a Neutral stale note remains,
        // even where Describe said Good or Bad. Every other condition keeps its state and text,
        // with the note appended after a middle dot.
        if (r.Condition is default(StreamCondition) or StreamCondition.WarmingUp or StreamCondition.Still
            or StreamCondition.Flowing or StreamCondition.Recovering or StreamCondition.Recovered
            or StreamCondition.Output)
            return new(BarState.Neutral, stale);
        return advice with { Observation = advice.Observation + " · " + stale };
    }

    /// <summary>
    /// The switch is on the nullable Condition, so a null reading reaches the last arm; in every
    /// other arm r is non-null. Nested checks take the first match in order, and IncompleteFrames
    /// with both counts at zero falls to the combined message showing two zeros.
    /// </summary>
    static LiveAdvice Describe(LiveStreamReading? r) => r?.Condition switch
    {
        StreamCondition.WarmingUp => new(BarState.Neutral, Tr.T("Waiting for the first measurements")),
        StreamCondition.Paused => new(BarState.Neutral, Tr.T("Session paused")),
        StreamCondition.Switching => new(BarState.Neutral, Tr.T("Changing the picture source")),
        StreamCondition.Still => new(BarState.Neutral, Tr.T("No new screen changes")),
        StreamCondition.Flowing => r.Presented is > 0
            ? new(BarState.Good, Tr.T("Pictures reach the window"))
            : new(BarState.Neutral, Tr.T("Pictures are decoded")),
        StreamCondition.Recovering => new(BarState.Neutral, Tr.T("The stream is catching up")),
        StreamCondition.Recovered => new(BarState.Good, Tr.T("The last interruption has cleared")),
        StreamCondition.Source => r.HostNotice is StreamStallCause.CaptureLost
            ? new(BarState.Bad, Tr.T("The host reports a screen capture interruption"))
            : r.HostNotice is StreamStallCause.InputBlind
                ? new(BarState.Bad, Tr.T("The remote input check failed"))
                : r.HostNotice is StreamStallCause.NoAnswer
                    ? new(BarState.Lowered, Tr.T("The host reports no screen response to input"))
                    : r.Reason.Held == RateHold.ThisPc
                        ? new(BarState.Lowered, Tr.T("The remote PC lowered the frame rate"))
                        : new(BarState.Lowered, Tr.T("Screen changes are missing between consecutive frames")),
        StreamCondition.Burst => r.BurstPeriodMs is { } p
            ? new(BarState.Lowered, Tr.F("Frames arrive in bursts after gaps up to {0} ms, roughly every {1} ms",
                Ms(r.BurstGapMs), Ms(p)))
            : new(BarState.Lowered, Tr.F("Frames arrive in a burst after a gap of up to {0} ms", Ms(r.BurstGapMs))),
        StreamCondition.Loss => r.Missing == 0 && r.Incomplete > 0
            ? new(BarState.Lowered, Tr.F("Incomplete frames · {0}", r.Incomplete))
            : r.Incomplete == 0 && r.Missing > 0
                ? new(BarState.Lowered, Tr.F("Missing frames · {0}", r.Missing))
                : new(BarState.Lowered, Tr.F("Missing frames · {0}   Incomplete frames · {1}", r.Missing, r.Incomplete)),
        StreamCondition.RoundTrip => new(BarState.Lowered, Tr.F("The last reply took {0} ms", Ms(r.RoundTripMs))),
        StreamCondition.NoReply => new(BarState.Bad, Tr.T("No recent stream data or probe replies")),
        StreamCondition.Silent => new(BarState.Bad, Tr.T("No recent data from this stream")),
        StreamCondition.Delivery => new(BarState.Lowered, Tr.T("A newer change is waiting for a picture")),
        StreamCondition.Assembling => new(BarState.Lowered,
            Tr.F("Frame assembly took up to {0} ms", Ms(r.Reassembly?.PeakMs))),
        StreamCondition.WaitingForKeyframe => new(BarState.Lowered, Tr.T("Waiting for a keyframe")),
        StreamCondition.Queue => new(BarState.Lowered,
            Tr.F("Frames waited up to {0} ms before decoding", Ms(r.DecodeQueue?.PeakMs))),
        StreamCondition.Decoder => r.DecodeErrors > 0
            ? new(BarState.Bad, Tr.T("The decoder did not return a picture"))
            : r.DecodingForMs is >= 100d
                ? new(BarState.Bad, Tr.F("A decoder call has been running for {0} ms", Ms(r.DecodingForMs)))
                : new(BarState.Lowered, Tr.F("Decoding takes {0} ms on average and frames fall behind",
                    Ms(r.Decode?.MeanMs))),
        StreamCondition.Handoff => new(BarState.Bad,
            Tr.F("Handing a picture to the client took up to {0} ms",
                Ms(Larger(r.HandingOffForMs, r.Handoff?.PeakMs)))),
        StreamCondition.Output => r.OutputErrors > 0
            ? new(BarState.Bad, Tr.T("The window reported an output error"))
            : (r.InWindowForMs is >= 100d || r.WindowCall?.PeakMs >= 100)
                ? new(BarState.Bad, Tr.F("The window took up to {0} ms to handle a frame",
                    Ms(Larger(r.InWindowForMs, r.WindowCall?.PeakMs))))
                : r.WindowWait?.PeakMs >= 100
                    ? new(BarState.Lowered, Tr.F("A picture waited up to {0} ms for the window", Ms(r.WindowWait?.PeakMs)))
                    : r.MeanPublishToPresentMs >= 100
                        ? new(BarState.Lowered, Tr.F("The average time from handoff to presentation was {0} ms",
                            Ms(r.MeanPublishToPresentMs)))
                        : new(BarState.Bad, Tr.T("Decoded pictures are not reaching the window")),
        _ => new(BarState.Neutral, Tr.T("No fresh video measurements")),
    };

    /// <summary>
    /// Input delivery is independent of the media decoder and of whichever video pane currently has
    /// the pointer. The message says where that claim stops: a fresh relative LiveData mouse frame
    /// reached the client transport here, not a host-side playback receipt.
    /// </summary>
    public static LiveAdvice Mouse(LiveMouseReading? r) => r?.Condition switch
    {
        MouseCondition.Paused => new(BarState.Neutral, Tr.T("Input is paused")),
        MouseCondition.Released => new(BarState.Neutral, Tr.T("The mouse is free")),
        MouseCondition.Quiet => new(BarState.Neutral, Tr.T("Mouse captured, no movement observed")),
        MouseCondition.WrongWindow => new(BarState.Lowered, Tr.T("Movement missed the capture window")),
        MouseCondition.Filtered => new(BarState.Neutral, Tr.T("No relative movement after filtering")),
        MouseCondition.Ready => new(BarState.Neutral, Tr.T("Movement is ready, transmission is unconfirmed")),
        MouseCondition.Refused => new(BarState.Lowered, Tr.T("The client declined a movement")),
        MouseCondition.Sent => new(BarState.Neutral, Tr.T("The client accepted relative movement")),
        _ => new(BarState.Neutral, Tr.T("No fresh mouse measurements")),
    };

    /// <summary>The nullable max without constructing tuples or invoking nullable operators for every caller.</summary>
    static double? Larger(double? busy, double? finished)
    {
        // Math.Max yields NaN if either value is NaN, and Ms then shows that as a dash.
        if (busy is { } a && finished is { } b) return Math.Max(a, b);
        // With one side missing the other is returned as it is; with both missing the result is
        // null.
        return busy ?? finished;
    }

    /// <summary>
    /// Rounding uses Math.Round's default to-even rule, so 12.5 shows "12" and 12.6 shows "13".
    /// Null, negative values, NaN (which fails v &gt;= 0) and positive infinity show a dash.
    /// </summary>
    static string Ms(double? value) =>
        value is { } v && v >= 0 && v != double.PositiveInfinity
            ? Math.Round(v).ToString("0")
            : "—";
}

/// <summary>
/// Refresh must run before Tone, Message or the timing methods reflect new readings.
/// </summary>
internal sealed class LiveIndicator
{
    /// <summary>
    /// The last reading, verdict and network delegate that Advice was built from. Refresh compares
    /// against them to skip unchanged updates and to detect a restarted stream.
    /// </summary>
    LiveStreamReading? _video;
    LiveNetworkIssue _issue;
    Func<LiveStreamReading, LiveNetworkIssue>? _network;

    /// <summary>
    /// Before the first Refresh this is the null-reading advice, Neutral "No fresh video
    /// measurements".
    /// </summary>
    public LiveAdvice Advice { get; private set; } = LiveAdvice.Video(null);
    public bool Open { get; private set; }
    public bool Keyboard { get; private set; }
    /// <summary>
    /// Only advice with an action colours the bar. Descriptive advice stays Neutral even when its
    /// state is Bad, as with a decoder fault.
    /// </summary>
    public BarState Tone => Advice.Action is null ? BarState.Neutral : Advice.State;

    /// <summary>
    /// Null while the panel is closed; otherwise the observation, followed by the action on a
    /// second line when there is one.
    /// </summary>
    public string? Message => !Open ? null :
        Advice.Action is { } action ? Advice.Observation + "\n" + action : Advice.Observation;

    public string Hint(string chord) => Tone switch
    {
        BarState.Lowered => Tr.F("Session advice · {0}", chord),
        BarState.Bad => Tr.F("Important session advice · {0}", chord),
        _ => Tr.F("Session diagnostics · {0}", chord),
    };

    /// <summary>
    /// The early return leaves Open untouched, so an unchanged reading never closes the panel.
    /// </summary>
    public void Refresh(SessionBar bar)
    {
        // The verdict is requested only when both a reading and a LiveNetwork delegate exist;
        // otherwise it is None.
        var video = bar.LiveVideo?.Invoke();
        var issue = video is not null && bar.LiveNetwork is { } network ? network(video) : LiveNetworkIssue.None;
        // The reading is compared by reference, so a new snapshot object always rebuilds the
        // advice even when its values match.
        if (ReferenceEquals(video, _video) && issue == _issue && bar.LiveNetwork == _network)
            return;
        var advice = LiveAdvice.For(video, issue);
        // A missing reading, a different monitor, epoch or start time, or a replaced network
        // delegate counts as a new stream.
        bool restart = video is null || video.MonitorId != _video?.MonitorId ||
            video.Epoch != _video?.Epoch || video.StartedAtMicros != _video?.StartedAtMicros ||
            bar.LiveNetwork != _network;
        // The panel also closes on the default, RateLimited or Resynchronising conditions, or when
        // the previous advice had an action and the new one has none. When restart is false the
        // reading is non-null, so the Condition check cannot dereference null.
        if (restart ||
            video.Condition is default(StreamCondition) or StreamCondition.Paused or StreamCondition.Switching ||
            (Advice.Action is not null && advice.Action is null))
            Close();
        // The cached values are stored only here, after the comparisons above have used the
        // previous ones.
        _video = video;
        _network = bar.LiveNetwork;
        _issue = issue;
        Advice = advice;
    }

    public void Toggle(bool keyboard)
    {
        Open = !Open;
        // Keyboard records keyboard origin only on opening; closing always clears it.
        Keyboard = Open && keyboard;
    }

    public void Close() => Open = Keyboard = false;

    /// <summary>
    /// With an action shown and motion allowed, intensity follows a cosine with a 3000 ms period
    /// between 0.58 and 1.0: 1.0 at 0 ms, 0.79 at 750 ms and 0.58 at 1500 ms. Otherwise it stays at
    /// 1.
    /// </summary>
    public double Intensity(long milliseconds, bool reduced) =>
        reduced || Tone == BarState.Neutral ? 1 : 0.79d + 0.21d * Math.Cos(milliseconds % 3000 * (2 * Math.PI / 3000));

    /// <summary>
    /// A pulsing tone refreshes every 75 ms; a neutral tone or reduced motion uses 250 ms.
    /// </summary>
    public int RefreshMilliseconds(bool reduced) => Tone == BarState.Neutral || reduced ? 250 : 75;
}
