/*
 * Gives PeerInfoDatagram content-based equality over its endpoint list, with a matching hash and
 * text form.
 */
using System.Text;

namespace Galnevia.Protocol.Udp;

public sealed partial record PeerInfoDatagram
{
    /// <summary>
    /// ReflexiveEndpoint is compared with Equals, and LocalEndpoints is compared item by item in
    /// order.
    /// </summary>
    public bool Equals(PeerInfoDatagram? other)
    {
        return other is not null
            && SessionId == other.SessionId
            && ReflexiveEndpoint.Equals(other.ReflexiveEndpoint)
            && LocalEndpoints.SequenceEqual(other.LocalEndpoints);
    }

    /// <summary>
    /// The hash uses the list count instead of its items, which keeps it consistent with the
    /// element-wise Equals above.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(
            Type,
            SessionId,
            ReflexiveEndpoint,
            LocalEndpoints.Count
        );
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(PeerInfoDatagram));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Writes the base members first, then the reflexive endpoint and the local endpoint list.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("ReflexiveEndpoint = ");
        builder.Append(ReflexiveEndpoint);
        builder.Append(", LocalEndpoints = ");
        builder.Append(LocalEndpoints);
        return true;
    }
}
