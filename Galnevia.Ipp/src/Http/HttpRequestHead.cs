/*
 * Holds the request line and header fields of one HTTP/1.x request, as HttpConnection read them,
 * and reads from them what the receiver acts on: the body's framing, whether the connection is
 * kept, whether the client waits for a 100 Continue, and the authority it addressed.
 */
using System.Globalization;
using System.Net;

namespace Galnevia.Ipp.Http;

/// <summary>The head of one HTTP request.</summary>
internal sealed class HttpRequestHead
{
    public required string Method { get; init; }

    /// <summary>The request target as sent: an origin form (<c>/ipp/print/x</c>) or an absolute URI.</summary>
    public required string Target { get; init; }

    /// <summary><c>HTTP/1.1</c> or <c>HTTP/1.0</c>.</summary>
    public required string Version { get; init; }

    /// <summary>Header fields by name, any case; repeated fields are joined with a comma.</summary>
    public required IReadOnlyDictionary<string, string> Headers { get; init; }

    public string? Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

    /// <summary>The path of the target, without its query.</summary>
    public string Path
    {
        get
        {
            var target = Target;
            if (Uri.TryCreate(target, UriKind.Absolute, out var absolute) && !target.StartsWith('/'))
            {
                target = absolute.AbsolutePath;
            }

            var query = target.IndexOfAny(['?', '#']);
            return query < 0 ? target : target[..query];
        }
    }

    /// <summary>
    /// The body's length, -1 for a chunked body, 0 for none.
    /// </summary>
    /// <exception cref="HttpRefusalException">The framing is invalid or not one the receiver reads.</exception>
    public long ContentLength
    {
        get
        {
            var encoding = Header("Transfer-Encoding");
            var length = Header("Content-Length");
            if (encoding is not null)
            {
                // Both framings at once is how requests are smuggled: refused, as RFC 9112 allows.
                if (length is not null)
                {
                    throw new HttpRefusalException((int)HttpStatusCode.BadRequest, "A request has both a length and a transfer coding.", closeConnection: true);
                }

                if (!encoding.Trim().Equals("chunked", StringComparison.OrdinalIgnoreCase) || Version != "HTTP/1.1")
                {
                    throw new HttpRefusalException((int)HttpStatusCode.NotImplemented, "Only the chunked transfer coding is read.", closeConnection: true);
                }

                return -1;
            }

            if (length is null)
            {
                return 0;
            }

            // Digits only: no sign, no blanks inside, no list of lengths.
            if (!long.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            {
                throw new HttpRefusalException((int)HttpStatusCode.BadRequest, "The Content-Length is invalid.", closeConnection: true);
            }

            return value;
        }
    }

    /// <summary>Whether the client keeps the connection for another request.</summary>
    public bool KeepAlive
    {
        get
        {
            var connection = Header("Connection") ?? string.Empty;
            // HTTP/1.1 keeps the connection unless told to close; HTTP/1.0 only when told to keep.
            return Version == "HTTP/1.1"
                ? !HasToken(connection, "close")
                : HasToken(connection, "keep-alive");
        }
    }

    /// <summary>Whether the client waits for <c>100 Continue</c> before it sends the body.</summary>
    public bool ExpectsContinue =>
        Version == "HTTP/1.1" && HasToken(Header("Expect") ?? string.Empty, "100-continue");

    /// <summary>
    /// The <c>host[:port]</c> the client addressed, or <paramref name="fallback"/> when the Host
    /// field is missing or holds anything but a host name, an address and a port.
    /// </summary>
    public string Authority(string fallback)
    {
        var host = Header("Host")?.Trim();
        if (string.IsNullOrEmpty(host) || host.Length > 255)
        {
            return fallback;
        }

        foreach (var ch in host)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch is not ('.' or '-' or ':' or '[' or ']'))
            {
                return fallback;
            }
        }

        return host;
    }

    private static bool HasToken(string list, string token)
    {
        foreach (var item in list.Split(','))
        {
            if (item.Trim().Equals(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
