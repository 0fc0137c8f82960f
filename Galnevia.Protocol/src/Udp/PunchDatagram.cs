/*
 * Formats PunchDatagram as its type name followed by its members in braces.
 */
using System.Text;

namespace Galnevia.Protocol.Udp;

public sealed partial record PunchDatagram
{
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(PunchDatagram));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Adds Nonce after the base Type and SessionId. Returning true makes ToString add a space
    /// before the closing brace.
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
