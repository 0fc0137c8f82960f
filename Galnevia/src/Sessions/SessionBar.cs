/*
 * Describes one line of the session panel and derives what the window and its popout show from it.
 * The frame-rate and latency parts arrive with their colour and tooltip rows already set. Text
 * only joins the path, frame rate, bitrate and latency with commas and skips whichever are null.
 * DotTip copies existing rows rather than judging anything. DotState is the only derived colour.
 * LiveVideo and LiveNetwork stay null unless an initializer sets them.
 */
using Galnevia.Client.Core.Diagnostics;
using Galnevia.Client.Localization;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>
/// Frame rate or latency with the two things the viewer actually cares about side by side: what we agreed to, and
/// where we stand now. The colour is worked out once here and not recomputed by the window, because the window next
/// to it and the popout that replaces it must never disagree.
/// </summary>
public sealed record BarPart(BarValue Value, IReadOnlyList<BarRow> Tip);

/// <summary>
/// Everything one line of the panel and its popout carry. A running session passes a snapshot made when the last
/// frame arrived. A recording passes live delegates because a recording has no frames.
/// </summary>
public sealed record SessionBar(
    string Path,
    BarPart? Fps,
    string? Bitrate,
    BarPart? Latency,
    BarState Dot,
    bool Connecting = false)
{
    /// <summary>Reads the current video figures of a recording.</summary>
    internal Func<LiveStreamReading>? LiveVideo { get; init; }

    /// <summary>Judges a reading of a recording for network trouble.</summary>
    internal Func<LiveStreamReading, LiveNetworkIssue>? LiveNetwork { get; init; }

    /// <summary>
    /// A new placeholder is built on every read. It has no figures and a neutral dot, and because
    /// Connecting is set, its DotTip is empty.
    /// </summary>
    public static SessionBar ConnectingBar => new(Tr.T("connecting..."), null, null, null, BarState.Neutral, Connecting: true);

    /// <summary>The line's values joined into one text.</summary>
    public string Text => string.Join(", ", new[] { Path, Fps?.Value.Text, Bitrate, Latency?.Value.Text }.OfType<string>());

    /// <summary>
    /// The dot's popup lists the connection, the speed when known, and the latency rows. Nothing here recomputes a
    /// colour: each row carries the colour its own field already paints. A connecting bar has no values yet, so its
    /// list is empty.
    /// </summary>
    public IReadOnlyList<BarRow> DotTip => Connecting ? []
        :
        [
            new(Tr.T("Connection"), new BarValue(Path, BarState.Neutral)),
            ..Bitrate is { } speed ? new[] { new BarRow(Tr.T("Speed"), new BarValue(speed, BarState.Neutral)) } : [],
            ..Latency?.Tip ?? []
        ];

    /// <summary>
    /// The colour the dot follows. A limited judgement is an agreed lower rate rather than trouble, so the dot shows
    /// it as good and leaves real trouble to lowered and bad.
    /// </summary>
    public BarState DotState => Dot == BarState.Limited ? BarState.Good : Dot;
}
