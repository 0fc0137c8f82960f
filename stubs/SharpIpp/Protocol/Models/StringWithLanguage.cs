// Stands in for the SharpIpp package (not served here): the IPP "textWithLanguage" and
// "nameWithLanguage" values.
namespace SharpIpp.Protocol.Models;

/// <summary>A text or name value that names its own natural language.</summary>
public readonly record struct StringWithLanguage(string Language, string Value);
