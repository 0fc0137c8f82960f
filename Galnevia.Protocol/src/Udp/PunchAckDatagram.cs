/*
 * Formats PunchAckDatagram as its type name followed by its members in braces.
 */
using System.Text;

namespace Galnevia.Protocol.Udp;

public sealed partial record PunchAckDatagram
{
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(PunchAckDatagram));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Adds the acknowledged Nonce after the base members. Returning true makes ToString add a
    /// space before the closing brace.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("Nonce = ");
        builder.Append(Nonce);
        return true;
    }
}
