// Stands in for the SharpIpp package (not served here): the IPP "rangeOfInteger" value.
namespace SharpIpp.Protocol.Models;

/// <summary>A rangeOfInteger value, both ends included.</summary>
public readonly record struct IntegerRange(int Lower, int Upper);
