/*
 * Turns session state into the strings the viewer shows, each passed through Tr.T or Tr.F for the
 * current language, with numbers written by Number so the decimal separator follows that language.
 * Bar is the main path. It picks one stream from the statistics and builds the FPS part through
 * FpsPart, which uses StageBadge and DecoderBadge to name causes. It then gathers latency, RTT,
 * decoding and loss rows into one list and rates the whole bar by the worst state of its parts.
 * The other members are independent one-line texts whose only shared state is RussianNumbers.
 */
using System.Globalization;
using System.Linq;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Localization;
using Galnevia.Protocol.Session;
using Galnevia.Transport;

namespace Galnevia.Client.Sessions;

/// The texts that a remote session shows.
internal static class SessionTexts
{
    /// <summary>
    /// Only the decimal separator is set, so 12.5 with "0.0" is written "12,5" in Russian and
    /// "12.5" otherwise; one instance serves every call.
    /// </summary>
    private static readonly NumberFormatInfo RussianNumbers = new() { NumberDecimalSeparator = "," };

    /// Numbers in the interface are written either with a period or with a comma,
    /// depending on the language.
    private static string Number(double value, string format = "0")
        => value.ToString(
            format,
            Tr.Language is UiLanguage.Russian ? RussianNumbers : CultureInfo.InvariantCulture);

    /// A share that is smaller than a tenth of a per cent is shown as less than the smallest value that can be shown.
    private static string Percent(double share)
        => share > 0 && share < 0.001 ? "< " + Number(0.1, "0.0") : Number(share * 100, "0.#");

    /// <summary>
    /// Any cause the switch does not list falls to the unknown-reason text rather than throwing.
    /// </summary>
    public static string Stalled(StreamStallCause cause) => Tr.F("The remote PC gives no pictures: {0}", cause switch
    {
        StreamStallCause.NoAnswer => Tr.T("its screen does not answer the input"),
        StreamStallCause.InputBlind => Tr.T("Windows there does not take input"),
        StreamStallCause.CaptureLost => Tr.T("the capture of its screen was lost"),
        _ => Tr.T("the reason is not known"),
    });

    public static string Paused => Tr.T("paused: someone is at the remote PC");

    /// <summary>
    /// monitorId is zero-based, so id 0 shows as "monitor 1"; SessionMonitorTexts adds the same
    /// one, so the title and the monitor menu agree.
    /// </summary>
    public static string WindowTitle(string target, byte monitorId, int width, int height)
        => Tr.F("Galnevia - {0} - monitor {1} ({2}x{3})", target, monitorId + 1, width, height);

    public static string Moving => Tr.T("The remote PC is switching to another Windows session\nConnecting again...");

    public static string CaptureMouseButton => Tr.T("Capture mouse");

    public static string MouseCaptured => Tr.T("The mouse is captured. Ctrl+Alt+Shift+M gives it back.");

    public static string MouseCapturedByItself => Tr.T("The remote PC has hidden its pointer, so the mouse is captured.\nCtrl+Alt+Shift+M gives it back.");

    public static string MouseReleased => Tr.T("The mouse is free again.");

    /// <summary>
    /// Joins a heading, the reason text and, when allowed, the host's own text in parentheses, each
    /// on its own line.
    /// </summary>
    public static string EndedMessage(EndReason reason, string? hostText)
    {
        var body = reason switch
        {
            EndReason.ClientRequested => Tr.T("You disconnected."),
            EndReason.Superseded => Tr.T("Another client connected to this PC and took the session over."),
            EndReason.LocalSignIn => Tr.T("Someone signed in at the PC itself, so the remote session was ended."),
            EndReason.LocalUserPresent => Tr.T("Someone is using the PC itself."),
            EndReason.Error => Tr.T("The session ended because of an error."),
            EndReason.HostShuttingDown => Tr.T("The PC is shutting down or restarting."),
            EndReason.Timeout => Tr.T("The PC did not respond in time."),
            EndReason.TrustRemoved => Tr.T("The owner of the PC took the trust away."),
            EndReason.PlanLimit => Tr.T("The plan of the account does not include this."),
            EndReason.ModeUnavailable => Tr.T("The PC does not allow its screen to be shown."),
            EndReason.MonitorsChanged => Tr.T("The monitors of the PC changed."),
            EndReason.LocalDisconnect => Tr.T("The person at the PC ended the connection."),
            _ => Tr.T("The session ended."),
        };
        const string head = "Session ended";
        // The host's text is left out when it is null or blank, and always for these four reasons
        // whatever it holds.
        var showHost = !string.IsNullOrWhiteSpace(hostText)
            && reason is not (EndReason.ClientRequested or EndReason.PlanLimit or EndReason.TrustRemoved or EndReason.LocalDisconnect);
        // The host text is trimmed before Tr.T, so HostError with " disk full " gives three lines,
        // the last being the translated "disk full" in parentheses.
        return showHost ? Tr.T(head) + "\n" + body + "\n(" + Tr.T(hostText!.Trim()) + ")" : Tr.T(head) + "\n" + body;
    }

    /// <summary>
    /// The same message on one line, with every line break turned into a space.
    /// </summary>
    public static string EndedSummary(EndReason reason, string? hostText)
        => EndedMessage(reason, hostText).Replace('\n', ' ');

    public static SessionBar Bar(RemoteSessionStatistics statistics, byte monitorId, string deviceName)
    {
        // Prefers the stream whose StreamId equals the shown monitor and falls back to the first
        // stream; with no streams, stream is null and the FPS and bitrate parts stay null.
        var stream = statistics.Streams.FirstOrDefault(s => s.StreamId == monitorId) ?? statistics.Streams.FirstOrDefault();
        var path = statistics.Path == ConnectionPath.Relay ? Tr.T("relay") : Tr.T("direct");
        var fps = stream?.FrameRate is { } ratio ? FpsPart(stream, ratio, deviceName, statistics.Link?.Loss ?? 0) : null;
        // BitrateKbps is divided by 1000 to get megabits, so 12500 shows as "12.5 Mbit/s".
        var bit = stream is null ? null : Tr.F("{0} Mbit/s", Number(stream.BitrateKbps / 1000.0, "0.0"));

        // One list collects every detail row; it is handed to the latency part as soon as that
        // part is made, and the RTT, decoding and loss rows are appended to the same list
        // afterwards.
        var rows = new List<BarRow>();
        BarPart? latency = null;
        if (TotalLatency(stream) is { } total)
        {
            var state = SessionBarRules.Latency(total);
            rows.Add(new BarRow(Tr.T("Total latency"), new BarValue(Tr.F("{0} ms", Number(total)), state), Tr.T("From capture on the PC to output on the screen"), null));
            latency = new BarPart(new BarValue(Tr.F("latency {0} ms", Number(total)), state), rows);
        }

        if (statistics.RoundTripMilliseconds is { } rtt)
        {
            rows.Add(new BarRow(Tr.T("Network response (RTT)"), new BarValue(Tr.F("{0} ms", Number(rtt)), SessionBarRules.RoundTrip(rtt)), null, null));
        }

        // Decoding gets a row only for a positive average; its rating is given TargetRate as well
        // as the time.
        if (stream is not null && stream.AverageDecodeMilliseconds > 0)
        {
            var decode = stream.DecoderOnCard ? Tr.T("Decoding (GPU)") : Tr.T("Decoding (CPU)");
            rows.Add(new BarRow(decode, new BarValue(Tr.F("{0} ms", Number(stream.AverageDecodeMilliseconds, "0.0")), SessionBarRules.Decode(stream.AverageDecodeMilliseconds, stream.TargetRate)), null, null));
        }

        if (statistics.Link is { } link)
        {
            // Loss is a share, not a per cent: 0.023 shows as "2.3 %", and anything above zero but
            // under 0.001 shows as "< 0.1 %".
            rows.Add(new BarRow(Tr.T("Packet loss"), new BarValue(Tr.F("{0} %", Percent(link.Loss)), SessionBarRules.Loss(link.Loss)), null, null));
        }

        // Without a total latency but with other rows, the part is still made so the rows can be
        // shown, with a dash as its neutral headline; with no rows there is no latency part.
        latency ??= rows.Count > 0 ? new BarPart(new BarValue(Tr.T("latency —"), BarState.Neutral), rows) : null;

        // The FPS state comes first, or default(BarState) when there is no FPS part; rows without
        // a value count as Neutral, and Worst over all of them rates the whole bar.
        var states = new List<BarState> { fps?.Value.State ?? default };
        states.AddRange(rows.Select(row => row.Value is { } value ? value.State : BarState.Neutral));

        return new SessionBar(path, fps, bit, latency, SessionBarRules.Worst(states.ToArray()), false)
        {
            // The live sample is attached only when the chosen stream really is the shown
            // monitor's and not the fallback; the delegate reads sample.Current on each call
            // instead of a value fixed when the bar was built.
            LiveVideo = stream?.StreamId == monitorId && stream.Live is { } sample ? () => sample.Current : null,
        };
    }

    /// The latency of the stream, with the time it takes to reach the screen when frames were presented.
    private static double? TotalLatency(RemoteStreamStatistics? stream)
    {
        // LatencyMilliseconds is preferred, with LatencyLastMilliseconds used when it is null; no
        // stream or neither value gives null, and then no latency row is added.
        if ((stream?.LatencyMilliseconds ?? stream?.LatencyLastMilliseconds) is not { } latency)
        {
            return null;
        }

        // Presentation time is added only once at least one frame was presented, so 38 ms plus a
        // 6.2 ms average gives 44.2, shown as "44 ms".
        var presentation = stream?.Presentation is { FramesPresented: > 0 } shown ? shown.AverageMilliseconds : 0;
        return latency + presentation;
    }

    /// <summary>
    /// The packet loss of the path, taken from the report: the part of the session bar that names the
    /// cause of a bad frame rate has to name the same number that the packet loss row names, otherwise
    /// the bar accuses the network and then shows the line charging it nearly nothing.
    /// </summary>
    private static BarPart FpsPart(RemoteStreamStatistics stream, double current, string deviceName, double loss)
    {
        // achieved rates the current rate against the PC's target, and target rates the target
        // against the rate asked for at connect; both become row states below.
        var achieved = SessionBarRules.Current(current, stream.TargetRate);
        var reason = stream.TargetReason;
        var target = SessionBarRules.Target(stream.TargetRate, stream.AskedRate, reason);

        // Names one cause of a shortfall on the screen; for delayed delivery the stage badge
        // carries the achieved state, and unlisted shortfalls give no cause.
        BarValue? cause = stream.Shortfall switch
        {
            StreamShortfall.Pc => StageBadge(reason.Stage, deviceName, achieved),
            StreamShortfall.Decoding => DecoderBadge(stream),
            StreamShortfall.Display => new BarValue(Tr.T("This device · output to the screen"), BarState.Lowered),
            StreamShortfall.NetworkLoss => new BarValue(Tr.F("Network · packet loss {0} %", loss < 0.001 ? "< " + Number(0.1, "0.0") : Percent(loss)), BarState.Bad),
            StreamShortfall.Delivery => new BarValue(Tr.T("Network · delivery delay"), BarState.Bad),
            StreamShortfall.NoLink => new BarValue(Tr.T("Network · no connection"), BarState.Bad),
            StreamShortfall.StreamSilent => new BarValue(Tr.F("{0} · the stream does not answer", deviceName), BarState.Bad),
            _ => null,
        };

        var losses = new List<BarValue>();
        // Reasons for a lowered target are listed only when the PC aims below the asked rate, e.g.
        // asked 60, target 30, nothing held and no software cap gives "<device> · screen refresh
        // rate 30 Hz".
        if (stream.TargetRate < stream.AskedRate)
        {
            // A held stage or decoder adds its own badge first; the software-cap or refresh-rate
            // badge below can follow it.
            if (reason.Held == RateHold.ThisPc)
            {
                losses.Add(StageBadge(reason.Stage, deviceName, BarState.Lowered));
            }
            else if (reason.Held == RateHold.ClientDecoder)
            {
                losses.Add(DecoderBadge(stream));
            }

            if (reason.SoftwareCap)
            {
                losses.Add(new BarValue(Tr.F("{0} · software encoding", deviceName), BarState.Limited));
            }
            else if (reason.Held == RateHold.None)
            {
                losses.Add(new BarValue(Tr.F("{0} · screen refresh rate {1} Hz", deviceName, stream.TargetRate), BarState.Limited));
            }
        }

        // Math.Round rounds halves to even, so 59.6 shows as "60 FPS" and 58.5 as "58 FPS"; the
        // same text serves the headline and the first row.
        var now = Tr.F("{0} FPS", Number(Math.Round(current)));
        // The headline state comes from its own rule over current, target, asked rate and reason,
        // not from achieved.
        var value = new BarValue(now, SessionBarRules.Fps(current, stream.TargetRate, stream.AskedRate, reason));
        // Three fixed rows: what reaches the screen with its cause, the PC's target with its
        // losses, and the rate asked for when connecting, which is always Neutral.
        IReadOnlyList<BarRow> rows =
        [
            new BarRow(Tr.T("Now on the screen"), new BarValue(now, achieved), null, cause is { } c ? [c] : []),
            new BarRow(Tr.T("Target of the PC now"), new BarValue(Tr.F("{0} FPS", Number(stream.TargetRate)), target), null, losses),
            new BarRow(Tr.T("Set when connecting"), new BarValue(Tr.F("{0} FPS", Number(stream.AskedRate)), BarState.Neutral), null, null),
        ];
        return new BarPart(value, rows);
    }

    /// <summary>
    /// The processor named follows DecoderOnCard; the state is always Lowered, whether the badge is
    /// used as a cause or as a loss.
    /// </summary>
    private static BarValue DecoderBadge(RemoteStreamStatistics stream)
        => new(stream.DecoderOnCard ? Tr.T("This device · graphics card: decoding") : Tr.T("This device · processor: decoding"), BarState.Lowered);

    /// <summary>The step that is at fault, as the PC names it.</summary>
    private static BarValue StageBadge(SlowStage stage, string name, BarState state) => new(stage switch
    {
        SlowStage.CaptureOnProcessor => Tr.F("{0} · processor: screen capture", name),
        SlowStage.CaptureOnCard => Tr.F("{0} · graphics card: screen capture", name),
        SlowStage.PreparationOnProcessor => Tr.F("{0} · processor: frame preparation", name),
        SlowStage.EncodingOnProcessor => Tr.F("{0} · processor: encoding", name),
        SlowStage.EncodingOnCard => Tr.F("{0} · graphics card: encoding", name),
        _ => Tr.F("{0} · high load", name),
    }, state);

    /// <summary>
    /// A connection failure as a text for the person connecting.
    /// </summary>
    public static string ConnectFailure(Exception exception) => exception switch
    {
        RemoteSessionException session when session.Error is RemoteSessionError.HostIdentityChanged => Tr.T(session.Message)
            + " " + Tr.T("The PC may have been set up again, or someone is pretending to be it. Check with whoever manages the PC before trying again."),
        RemoteSessionException session when session.Error is RemoteSessionError.TrustRemoved => Tr.T("The owner of the PC took the trust away."),
        RemoteSessionException session => Tr.T(session.Message),
        GalneviaApiException api => Tr.T(api.Message),
        ClientSignalingException signaling => Tr.T(signaling.Message),
        OperationCanceledException => Tr.T("Cancelled."),
        _ => exception.Message,
    };
}
