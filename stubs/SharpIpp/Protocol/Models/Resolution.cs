// Stands in for the SharpIpp package (not served here): the IPP "resolution" value.
namespace SharpIpp.Protocol.Models;

/// <summary>The units of a <see cref="Resolution"/> (RFC 8010 3.9).</summary>
public enum ResolutionUnit : sbyte
{
    DotsPerInch = 3,
    DotsPerCentimeter = 4,
}

/// <summary>A resolution value: cross-feed and feed direction, and their unit.</summary>
public readonly record struct Resolution(int Width, int Height, ResolutionUnit Units);
