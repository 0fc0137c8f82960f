// Stands in for the SharpIpp package (not served here): one attribute group of an IPP message.
namespace SharpIpp.Protocol.Models;

/// <summary>An attribute group: its delimiter tag and its attribute values in wire order.</summary>
public sealed class IppSection
{
    public IppSection(SectionTag tag)
    {
        Tag = tag;
    }

    public SectionTag Tag { get; }

    public List<IppAttribute> Attributes { get; } = new();
}
