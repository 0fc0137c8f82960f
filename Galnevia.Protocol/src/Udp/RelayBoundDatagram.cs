/*
 * Formats RelayBoundDatagram as its type name and the inherited members in braces.
 */
using System.Text;

namespace Galnevia.Protocol.Udp;

public sealed partial record RelayBoundDatagram
{
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(RelayBoundDatagram));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Adds no members of its own. The result from the base decides whether ToString puts a space
    /// before the closing brace.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        return base.PrintMembers(builder);
    }
}
