/*
 * Holds one peer's end-of-session facts as an immutable positional record, where each constructor
 * parameter becomes an init-only property of the same name. The required parameters come first.
 * The trailing ones default to null, so a collector that has no shared sub-apps, stalls, session
 * id, keyboard mapping or mode can leave them out, and they read as absent. Nested shapes hang off
 * it: StreamReport and StallReport lists, one DevicesReport, and KeyboardLayoutReport entries.
 * Mode stays a plain string rather than the enum and holds a SessionModes wire value, such as the
 * one SessionModes.Of returns.
 */
namespace Galnevia.Protocol.Reports;

/// <summary>One peer's end-of-session facts — the body of a <c>SessionReportFrame</c>.
/// Field names, value conventions, and the rules the protocol tests pin are specified in
/// SessionReports.md; both apps' collectors build one of these at session
/// end. Counters are cumulative; a value <see cref="Notes"/> explains why it is what it is
/// iff it is null or under-reports.</summary>
public sealed record SessionReport(
    /// <summary>Which side is reporting: <see cref="HostRole"/> or <see cref="ClientRole"/>.</summary>
    string Role,
    /// <summary>The remote peer's control-channel Name (its configured host name) — the
    /// join key across the two sides' files; "" for a client that knows no host name.</summary>
    string PeerName,
    /// <summary>Wall time from handshake to the last closed transport.</summary>
    double Seconds,
    /// <summary>How the session ended — a <see cref="DisconnectReason"/> wire value, plus
    /// "killed" when the peer died without a farewell.</summary>
    string EndReason,
    /// <summary>The human reason text that accompanied the farewell.</summary>
    string EndText,
    /// <summary>The client's connect-time path kind — "lan", "wan", "loopback", "debug", or
    /// "unknown" (classification happens app-side).</summary>
    string Path,
    /// <summary>The effective pipeline profile — "latency", "balanced", or
    /// "bitrate"; absent in version-1 reports.</summary>
    string? Profile,
    /// <summary>The client's configured visual-quality preference — "Fast",
    /// "Balanced", or "Best"; drives the static base bitrate/min/max the adaptive controller
    /// works within. Absent in version-1 reports.</summary>
    string? Quality,
    /// <summary>The shared frame-rate goal in fps — the effective host cap when
    /// known, the client's requested cap otherwise; absent in version-1 reports.</summary>
    int? TargetFps,
    /// <summary>Per-stream, per-direction facts over the session's union of channels.</summary>
    IReadOnlyList<StreamReport> Streams,
    /// <summary>Client LAN clock-sync mean RTT in ms (null if unknown or under-sampled on a
    /// slower path); the host's client view may carry its own client-reported value.</summary>
    double? RoundTripMs,
    /// <summary>Per-packet UDP loss percentage (client LAN sync, or the host's NetStats when
    /// this session ran WAN relay); null if unknown.</summary>
    double? LossPercent,
    /// <summary>Datagrams failing tag/AEAD/replay/decompress validation — the junk + replay
    /// early-warning signal; counted for any non-duplicate datagram addressed to this side.</summary>
    long RejectedPackets,
    /// <summary>Undeliverable outbound datagrams — lifetime across control-link reconnects on
    /// the host and per-link on a client (lossy counts a sampled AsyncSocket socket-error
    /// total, so subtracting sampler start totals can go negative — +1 minimum).</summary>
    long DroppedPackets,
    /// <summary>Grey frames the client's FramePipe drops declared (out-of-order presents +
    /// reassembly evictions); screen-share only.</summary>
    long FramesLost,
    DevicesReport Devices,
    /// <summary>Deepest concurrent tunnel count in this session.</summary>
    int Tunnels,
    IReadOnlyList<string> Notes,
    /// <summary>Names of the sub-apps that opened this session.</summary>
    IReadOnlyList<string>? Shared = null,
    /// <summary>Worst-case gaps in extended-display frame delivery:
    /// gaps at or above the collector's 250 ms reporting floor, worst ten by duration.
    /// Empty on a healthy extended-display session; absent on non-extended sessions and on
    /// the host side of a screen share. An absent array does not distinguish "no stalls"
    /// from a collector shape that carries none (eg a client report on old firmware).</summary>
    IReadOnlyList<StallReport>? Stalls = null,
    /// <summary>Endpoint-neutral session id from discovery/token, when the connect path
    /// carried one. Peer-reported; may be absent or mismatched. Join/diagnostic only —
    /// never storage, auth, or decrypt state.</summary>
    string? CanonicalSessionId = null,
    /// <summary>What the host mapped its keyboard to at each handshake. The WHY behind
    /// Typing quality's "host cannot type". Absent on prebuilt reports and on
    /// apps that predate layout transport.</summary>
    IReadOnlyList<KeyboardLayoutReport>? Keyboard = null,
    /// <summary>How the session reached its remote endpoint. A
    /// <see cref="SessionModes"/> wire value: "hidden" or "open". Distinct from
    /// <see cref="Role"/> — which side is describing, vs which direction it came from.
    /// Absent on version-1 reports.</summary>
    string? Mode = null)
{
    /// <summary>
    /// These are the two values Role takes. Because they are const, their strings are copied into
    /// every assembly compiled against them, so changing one here does not reach callers until
    /// those callers are rebuilt. Record value equality compares every property. For the list
    /// properties that means comparing references, so two reports built from separately allocated
    /// lists with identical items are not equal.
    /// </summary>
    public const string HostRole = "host";
    /// <summary>
    /// A with-expression copies the report shallowly. Streams, Notes, Stalls, Keyboard and the
    /// other lists are shared between the original and the copy, so a copy that needs different
    /// entries must be given a new list. A new optional field has to go after Mode with a default,
    /// or existing positional constructions stop compiling.
    /// </summary>
    public const string ClientRole = "client";
}
