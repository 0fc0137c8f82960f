// Stands in for the SharpIpp package (not served here): the error of a message that cannot be read.
namespace SharpIpp.Protocol;

/// <summary>An IPP message that does not follow RFC 8010, or that passes the given bounds.</summary>
public sealed class IppDecodeException : Exception
{
    public IppDecodeException(string message)
        : base(message)
    {
    }
}
