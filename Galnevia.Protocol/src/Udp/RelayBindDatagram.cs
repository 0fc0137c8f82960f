/*
 * Formats RelayBindDatagram as its type name followed by its members in braces.
 */
using System.Text;

namespace Galnevia.Protocol.Udp;

public sealed partial record RelayBindDatagram
{
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(RelayBindDatagram));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Role and Token follow the base Type and SessionId, each written through its own string form.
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
        return true;
    }
}
