/*
 * Records for the end and the result of a print job. The end message replaces the record's
 * generated equality so that its checksum bytes are compared and hashed by their content. Two
 * digests held in different buffers therefore still match.
 */
namespace Galnevia.Protocol.Session;

public sealed record PrintJobEndMessage(
    uint JobId,
    PrintJobEndStatus Status,
    ulong TotalLength,
    ReadOnlyMemory<byte> Sha256) : SessionMessage(SessionMessageType.PrintJobEnd)
{
    public const int Sha256Size = 32;

    public bool Equals(PrintJobEndMessage? other)
    {
        return other is not null
            && JobId == other.JobId
            && Status == other.Status
            && TotalLength == other.TotalLength
            && Sha256.Span.SequenceEqual(other.Sha256.Span);
    }

    /// <summary>
    /// Hashes the same fields that Equals compares and feeds in the checksum bytes themselves, so
    /// records that are equal by content always share a hash code.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(JobId);
        hash.Add(Status);
        hash.Add(TotalLength);
        hash.AddBytes(Sha256.Span);
        return hash.ToHashCode();
    }

    public override PrintJobEndMessage Copy() => this with { };
}

public sealed record PrintJobResultMessage(
    uint JobId,
    PrintJobResultStatus Status,
    string Text) : SessionMessage(SessionMessageType.PrintJobResult)
{
    public override PrintJobResultMessage Copy() => this with { };
}
