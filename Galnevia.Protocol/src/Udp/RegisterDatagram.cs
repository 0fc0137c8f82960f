/*
 * Replaces the record-generated equality, hashing and text of RegisterDatagram so that its
 * endpoint list is compared by content rather than by reference.
 */
using System.Text;

namespace Galnevia.Protocol.Udp;

public sealed partial record RegisterDatagram
{
    /// <summary>
    /// Endpoints must match in the same order. Two lists holding the same endpoints in a different
    /// order are unequal.
    /// </summary>
    public bool Equals(RegisterDatagram? other)
    {
        return other is not null
            && SessionId == other.SessionId
            && Role == other.Role
            && Token == other.Token
            && LocalEndpoints.SequenceEqual(other.LocalEndpoints);
    }

    /// <summary>
    /// Only the endpoint count goes into the hash, so equal records, whose lists match element by
    /// element, still hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(
            Type,
            SessionId,
            Role,
            Token,
            LocalEndpoints.Count
        );
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(RegisterDatagram));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Appends the base Type and SessionId, then Role, Token and the endpoint list. The list is
    /// printed through its own ToString.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("Role = ");
        builder.Append(Role);
        builder.Append(", Token = ");
        builder.Append(Token);
        builder.Append(", LocalEndpoints = ");
        builder.Append(LocalEndpoints);
        return true;
    }
}
