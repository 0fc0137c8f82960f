// Stands in for the SharpIpp package (not served here): an IPP request or response.
namespace SharpIpp.Protocol.Models;

/// <summary>The protocol version of a message (RFC 8010 3.1.1).</summary>
public readonly record struct IppVersion(byte Major, byte Minor);

/// <summary>
/// The attribute part of an IPP request or response (RFC 8010 3.1.1): version, operation-id or
/// status-code, request-id and the attribute groups. A request's document data follows the
/// end-of-attributes tag in the same stream and is not part of this model.
/// </summary>
public sealed class IppMessage
{
    public IppVersion Version { get; set; } = new(2, 0);

    /// <summary>The operation-id of a request (<see cref="IppOperation"/>) or the status-code of a
    /// response (<see cref="IppStatusCode"/>).</summary>
    public short Code { get; set; }

    public int RequestId { get; set; }

    public List<IppSection> Sections { get; } = new();
}
