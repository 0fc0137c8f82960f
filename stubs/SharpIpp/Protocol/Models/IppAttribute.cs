// Stands in for the SharpIpp package (not served here): one attribute value of an IPP message.
namespace SharpIpp.Protocol.Models;

/// <summary>
/// One value of an attribute, with its value tag and the attribute's name.
/// </summary>
/// <remarks>
/// <para>An attribute with several values is several entries of the same name, one after the
/// other; on the wire the second and later carry no name (RFC 8010 3.1.5). A collection stays flat
/// as on the wire: a <see cref="Tag.BegCollection"/> entry, then <see cref="Tag.MemberAttrName"/>
/// entries whose value is the member's name, each followed by the member's values, then a
/// <see cref="Tag.EndCollection"/> entry, all under the collection's name.</para>
/// <para>The value is an <see cref="int"/> (integer, enum), a <see cref="bool"/>, a
/// <see cref="string"/> (text, name, keyword, uri, charset, natural language, media type, member
/// name), a <see cref="StringWithLanguage"/>, a <see cref="DateTimeOffset"/>, a
/// <see cref="Resolution"/>, a <see cref="IntegerRange"/>, a <see cref="byte"/> array (octetString and
/// tags this model does not know), or null (out-of-band values and the collection brackets).</para>
/// </remarks>
public sealed record IppAttribute(Tag Tag, string Name, object? Value);
