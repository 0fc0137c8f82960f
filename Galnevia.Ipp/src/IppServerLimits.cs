/*
 * Holds the receiver's size, time, connection and queue caps as init-only properties with
 * defaults, checked together by Validate. Validate runs the checks in declaration order and throws
 * ArgumentOutOfRangeException at the first value out of range. MaxBodyBytes is derived from the
 * document and attribute caps, so with the defaults it is 536,870,912 + 65,536 = 536,936,448
 * bytes.
 */
namespace Galnevia.Ipp;

/// <summary>Scope, size, deadline and pacing limits of the IPP receiver.</summary>
/// <remarks>
/// <para>Out-of-range values are rejected on validation
/// (<see cref="ArgumentOutOfRangeException"/>).</para>
/// </remarks>
public sealed class IppServerLimits
{
    /// <summary>Hard ceiling for the time limits (1 day).</summary>
    internal static readonly TimeSpan TimeCeiling = TimeSpan.FromDays(1);

    /// <summary>Ceiling for <see cref="MaxDocumentBytes"/> (1 TiB).</summary>
    internal const long DocumentBytesCeiling = 1L << 40;

    /// <summary>Total IPP request bytes: <see cref="MaxDocumentBytes"/> plus
    /// <see cref="MaxIppAttributeBytes"/>. Derived, not settable.</summary>
    internal long MaxBodyBytes => MaxDocumentBytes + MaxIppAttributeBytes;

    /// <summary>
    /// A public parameterless constructor lets callers use object initializers; any property not
    /// set keeps its default.
    /// </summary>
    public IppServerLimits()
    {
    }

    /// <summary>Simultaneous client connections, at least 1.</summary>
    public int MaxConnections { get; init; } = 64;
    /// <summary>Request line plus header block (CRLF CRLF), 256..61440.</summary>
    public int MaxHeaderBytes { get; init; } = 16 * 1024;
    /// <summary>The encoded IPP attribute prefix alone, at least 256.</summary>
    public int MaxIppAttributeBytes { get; init; } = 64 * 1024;
    /// <summary>IPP header attributes, at least 16.</summary>
    public int MaxIppAttributeCount { get; init; } = 1024;
    /// <summary>Document bytes per job, 1 byte .. 1 TiB.</summary>
    public long MaxDocumentBytes { get; init; } = 512L * 1024 * 1024;
    /// <summary>Maximum size of one HTTP chunk, 1..int.MaxValue.</summary>
    public int MaxChunkBytes { get; init; } = int.MaxValue;
    /// <summary>Header/request-line read including its CRLF CRLF: positive, at most 1 day.</summary>
    public TimeSpan HeaderTimeout { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>IPP attribute prefix read: positive, at most 1 day.</summary>
    public TimeSpan AttributeTimeout { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>Quiet keep-alive until the first request byte: positive, at most 1 day.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>One HTTP exchange after the first request byte: positive, at most 1 day.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>Minimum document transfer rate, at least 1.</summary>
    public int MinDocumentBytesPerSecond { get; init; } = 1024;
    /// <summary>Spooled documents held at once, at least 1.</summary>
    public int MaxSpooledDocuments { get; init; } = 4;
    /// <summary>Jobs remembered by the server, at least 1.</summary>
    public int MaxRememberedJobs { get; init; } = 50;
    /// <summary>Accepted jobs waiting to be read, at least 1.</summary>
    public int MaxWaitingJobs { get; init; } = 16;
    /// <summary>How long finished jobs stay visible: positive, at most 1 day.</summary>
    public TimeSpan FinishedJobRetention { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>Maximum server-side job lifetime: positive, at most 1 day.</summary>
    public TimeSpan JobIncomingTimeout { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Nothing here runs on construction or init, so an invalid value goes unnoticed until this is
    /// called.
    /// </summary>
    internal void Validate()
    {
        // The parameter name in the exception comes from the argument expression, so it names the
        // failing property.
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxConnections, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxHeaderBytes, 256);
        // 60 * 1024 = 61,440, the upper bound stated on MaxHeaderBytes.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(MaxHeaderBytes, 60 * 1024);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxIppAttributeBytes, 256);
        // MaxIppAttributeCount has no upper bound here; only values below 16 fail.
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxIppAttributeCount, 16);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxDocumentBytes, 1);
        // Capping at 2^40 keeps MaxBodyBytes at most 2^40 + int.MaxValue, far below the long
        // range.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(MaxDocumentBytes, DocumentBytesCeiling);
        // MaxChunkBytes is an int, so int.MaxValue is its natural top and only values below 1
        // fail.
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxChunkBytes, 1);
        ValidateTime(HeaderTimeout, nameof(HeaderTimeout));
        ValidateTime(AttributeTimeout, nameof(AttributeTimeout));
        ValidateTime(IdleTimeout, nameof(IdleTimeout));
        ValidateTime(RequestTimeout, nameof(RequestTimeout));
        // The pacing, spool and queue counts only need to be at least 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(MinDocumentBytesPerSecond, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxSpooledDocuments, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxRememberedJobs, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxWaitingJobs, 1);
        ValidateTime(FinishedJobRetention, nameof(FinishedJobRetention));
        ValidateTime(JobIncomingTimeout, nameof(JobIncomingTimeout));
    }

    /// <summary>
    /// The name is passed in explicitly because the argument expression here would otherwise report
    /// "value".
    /// </summary>
    private static void ValidateTime(TimeSpan value, string name)
    {
        // Zero and negative spans fail, so TimeSpan.Zero cannot be used to switch a deadline off.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(value, TimeSpan.Zero, name);
        // Exactly one day passes; one tick more fails.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value, TimeCeiling, name);
    }
}
