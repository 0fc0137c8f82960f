// Stands in for the SharpIpp package (not served here): the IPP delimiter tags.
namespace SharpIpp.Protocol.Models;

/// <summary>The begin-attribute-group tags of RFC 8010 3.5.1 (0x00 to 0x0F).</summary>
public enum SectionTag : byte
{
    OperationAttributes = 0x01,
    JobAttributes = 0x02,
    EndOfAttributes = 0x03,
    PrinterAttributes = 0x04,
}
