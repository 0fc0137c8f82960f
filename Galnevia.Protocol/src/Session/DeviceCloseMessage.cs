/*
 * Defines the session messages for closing redirected devices, closing the device occupant and
 * reporting its result, setting device demand, and beginning a print job. Each record passes its
 * fixed message type to the SessionMessage base, so the type is tied to the record and not chosen
 * by callers. Only PrintJobBeginMessage replaces the generated record equality, because its raw
 * parameter bytes must be compared by content.
 */
using System;

namespace Galnevia.Protocol.Session;

/// <summary>
/// Sent after user confirmation to close a connection entirely. The connection
/// remains retained for recovery unless another message explicitly forgets it.
/// </summary>
/// <remarks>
/// Direct sessions ignore this message. In a redirect instance it is valid at any
/// non-zero tree node; the Root owner closes the matching child and the Root's own
/// connection. The closure may cascade through descendant connections.
/// </remarks>
public sealed record DeviceCloseMessage(
    byte RedirectId,
    DeviceCloseReason Reason,
    DeviceFailureCode Detail,
    string Text)
    : SessionMessage(SessionMessageType.DeviceClose)
{
    public override DeviceCloseMessage Copy() => this with { };
}

/// <summary>
/// Starts the non-cascading occupant close conversation. Server closes the current
/// redirected Device, optionally closes the Server too, and reports the result.
/// </summary>
public sealed record DeviceOccupantCloseMessage(
    byte RedirectId,
    uint Token,
    DeviceOccupantCloseFlags Flags)
    : SessionMessage(SessionMessageType.DeviceOccupantClose)
{
    public override DeviceOccupantCloseMessage Copy() => this with { };
}

/// <summary>
/// Server result for an occupant close. A successful close-and-exit result is sent
/// before Server closes the connection.
/// </summary>
public sealed record DeviceOccupantResultMessage(
    byte RedirectId,
    uint Token,
    DeviceOccupantCloseStatus Status,
    DeviceFailureCode Detail,
    string Text)
    : SessionMessage(SessionMessageType.DeviceOccupantResult)
{
    public override DeviceOccupantResultMessage Copy() => this with { };
}

/// <summary>
/// Sets the Device demand state; <see cref="IsWanted"/> reflects the Wanted flag.
/// </summary>
public sealed record DeviceDemandMessage(
    byte RedirectId,
    DeviceDemandFlags Flags,
    string Text)
    : SessionMessage(SessionMessageType.DeviceDemand)
{
    /// <summary>
    /// Tests only the Wanted bit. Any other flag bits are ignored, so Wanted combined with other
    /// flags still gives true, and flags without Wanted give false.
    /// </summary>
    public bool IsWanted => (Flags & DeviceDemandFlags.Wanted) != 0;

    public override DeviceDemandMessage Copy() => this with { };
}

/// <summary>
/// Begins a print job on a printer, carrying its format, flags, copy count, title,
/// total length and raw parameters.
/// </summary>
/// <remarks>
/// Equality compares the parameter bytes by content.
/// </remarks>
public sealed record PrintJobBeginMessage(
    uint JobId,
    byte PrinterId,
    PrintJobFormat Format,
    PrintJobFlags Flags,
    ushort Copies,
    string Title,
    ulong TotalLength,
    ReadOnlyMemory<byte> Parameters)
    : SessionMessage(SessionMessageType.PrintJobBegin)
{
    /// <summary>
    /// Compares every positional field in turn. Parameters are compared byte by byte through their
    /// spans. Two messages whose parameters sit in separate buffers with the same bytes are
    /// therefore equal. The generated record equality would instead compare the ReadOnlyMemory
    /// values, meaning the same buffer, offset and length. Title uses string equality, which is
    /// ordinal.
    /// </summary>
    public bool Equals(PrintJobBeginMessage? other) =>
        other is not null
        && JobId == other.JobId
        && PrinterId == other.PrinterId
        && Format == other.Format
        && Flags == other.Flags
        && Copies == other.Copies
        && Title == other.Title
        && TotalLength == other.TotalLength
        && Parameters.Span.SequenceEqual(other.Parameters.Span);

    /// <summary>
    /// Hashes the same fields that Equals compares, so any two messages that Equals treats as equal
    /// always produce the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(JobId);
        hash.Add(PrinterId);
        hash.Add(Format);
        hash.Add(Flags);
        hash.Add(Copies);
        hash.Add(Title);
        hash.Add(TotalLength);
        // Hashes the parameter contents rather than the memory reference. This keeps the hash
        // consistent with the content comparison done by SequenceEqual in Equals.
        hash.AddBytes(Parameters.Span);
        return hash.ToHashCode();
    }

    public override PrintJobBeginMessage Copy() => this with { };
}
