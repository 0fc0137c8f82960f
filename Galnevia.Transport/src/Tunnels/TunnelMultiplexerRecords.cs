/*
 * Declares immutable settings, open results and traffic counters for TCP tunnels. The options
 * record has init-only defaults, such as 512 * 1024 = 524,288 outstanding bytes per tunnel, with
 * credit granted every 64 * 1024 = 65,536 accepted bytes, which is one eighth of that limit.
 * Acceptance results come from two factories, and the statistics record is a plain snapshot of
 * values.
 */
using System.Buffers.Binary;
using System.Threading.Channels;
using Galnevia.Protocol.Session;

namespace Galnevia.Transport.Tunnels;

/// <summary>
/// Bounds for authenticated TCP tunnels multiplexed over one protected control session.
/// </summary>
public sealed record TunnelMultiplexerOptions
{
    /// <summary>Maximum simultaneously authenticated tunnel identifiers.</summary>
    public int MaxTunnels { get; init; } = 32;

    /// <summary>Maximum unacknowledged bytes the remote peer may have in flight per tunnel.</summary>
    public int MaxOutstandingBytes { get; init; } = 512 * 1024;

    /// <summary>Maximum time an outbound open may wait for an acknowledgement.</summary>
    public TimeSpan OpenTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Receiver credit interval in accepted bytes.</summary>
    public int WindowUpdateBytes { get; init; } = 64 * 1024;

    /// <summary>Maximum time to wait for peer acknowledgement of local EOF/close.</summary>
    public TimeSpan CloseDrainTimeout { get; init; } = TimeSpan.FromSeconds(10);
}

/// <summary>Per-connection authorization and open-time parameters.</summary>
public sealed record TunnelAcceptance(
    TunnelOpenStatus Status,
    string Text,
    Stream? Stream,
    ReadOnlyMemory<byte> Parameters = default)
{
    /// <summary>
    /// A refusal always has a null stream and empty parameters, so IsOpen is false for it even if
    /// the status passed in is Open.
    /// </summary>
    public static TunnelAcceptance Refuse(TunnelOpenStatus status, string text) => new(status, text, null);
    /// <summary>
    /// An acceptance always has the Open status and empty text, and its parameters are empty
    /// memory when they are left out.
    /// </summary>
    public static TunnelAcceptance Accept(Stream stream, ReadOnlyMemory<byte> parameters = default) =>
        new(TunnelOpenStatus.Open, string.Empty, stream, parameters);

    /// <summary>
    /// Both checks matter: a record built directly with the Open status but a null stream still
    /// reports that it is not open.
    /// </summary>
    public bool IsOpen => Status == TunnelOpenStatus.Open && Stream is not null;
}

/// <summary>Observable tunnel counters. Identifiers and origins are not exposed as labels.</summary>
public sealed record TunnelStatistics(
    int Open,
    long Opened,
    long Refused,
    long Closed,
    long BytesSent,
    long BytesReceived,
    long DataDropped,
    long ProtocolErrors);
