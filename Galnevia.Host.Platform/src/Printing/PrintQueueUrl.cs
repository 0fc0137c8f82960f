using System.Diagnostics.CodeAnalysis;

namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// The attachment address of an IPP print queue, and the only test there is of whether a
/// queue is ours.
/// </summary>
/// <remarks>
/// <para>
/// <c>http://127.0.0.1:&lt;port&gt;/ipp/print/&lt;id&gt;</c>
/// </para>
/// <para>
/// <b>Loopback, never a bound address.</b> The attacher will not connect to a queue whose
/// address is the machine's own external one, for the reason the spooler gives for refusing a
/// <c>hostname</c> URI at install time — the service only answers on loopback, so that address
/// would fail.
/// </para>
/// <para>
/// Port 80 is <i>not</i> the same address as a port that's left out. The attacher compares the
/// two spellings as strings; <c>http://127.0.0.1:80/...</c> would match nothing and be taken
/// for somebody else's queue.
/// </para>
/// </remarks>
internal static class PrintQueueUrl
{
    /// <summary>The path the IPP service answers on — and nothing else does.</summary>
    public const string PathPrefix = "/ipp/print/";

    /// <summary>Longer than any id we mint.</summary>
    public const int MaxIdLength = 64;

    /// <summary>The shortest id taken as distinctive.</summary>
    public const int MinDistinctiveIdLength = 16;

    public static bool TryParse(string text, [NotNullWhen(true)] out Uri? url, [NotNullWhen(true)] out string? printerId)
    {
        // Clearing both outputs first means every false return leaves them null.
        url = null;
        printerId = null;

        if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttp
            || parsed.Host != "127.0.0.1"
            || parsed.IsDefaultPort
            || parsed.UserInfo.Length != 0
            || parsed.Query.Length != 0
            || parsed.Fragment.Length != 0
            || !parsed.AbsolutePath.StartsWith(PathPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The id is the whole rest of the path, so /ipp/print/a/b gives a/b, which IsValidId
        // rejects because '/' is not allowed.
        var id = parsed.AbsolutePath[PathPrefix.Length..];
        if (!IsValidId(id))
        {
            return false;
        }

        url = parsed;
        printerId = id;
        return true;
    }

    /// <summary>
    /// Is this an id we accept — a letter or digit first, then letters, digits and the
    /// unreserved marks <c>-._~</c>, no longer than <see cref="MaxIdLength"/>?
    /// </summary>
    public static bool IsValidId(string id)
    {
        // An empty id fails here, so a path that is exactly /ipp/print/ is rejected, and so is an
        // id starting with a mark, such as -x or .x.
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength || !char.IsAsciiLetterOrDigit(id[0]))
        {
            return false;
        }

        foreach (var c in id)
        {
            // Only ASCII letters and digits pass, so non-ASCII letters fail, and so does a '%'
            // from a percent-escaped character.
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_' or '~'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when these spell the same address, as the attacher compares it.
    /// </summary>
    /// <remarks>
    /// <c>http</c> and <c>ipp</c> count as one scheme; host and path compare without regard to
    /// case, and a trailing slash is ignored.
    /// </remarks>
    public static bool SameAddress(string text, string expected)
    {
        // If either string does not parse as an absolute URI, the answer is false rather than an
        // exception.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var actual)
            || !Uri.TryCreate(expected, UriKind.Absolute, out var wanted))
        {
            return false;
        }

        return IsHttpFamily(actual.Scheme) && IsHttpFamily(wanted.Scheme)
            && string.Equals(actual.Host, wanted.Host, StringComparison.OrdinalIgnoreCase)
            && actual.Port > 0 && actual.Port == wanted.Port
            && string.Equals(actual.AbsolutePath.TrimEnd('/'), wanted.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when this is the shape of a queue address we write.
    /// </summary>
    /// <remarks>
    /// Looser than <see cref="TryParse"/> only in that it takes an <c>ipp:</c> scheme and a
    /// trailing slash.
    /// </remarks>
    public static bool LooksLikeOurs(string text)
    {
        // The substring check lets text without the path fail cheaply before any URI parsing.
        if (string.IsNullOrEmpty(text) || !text.Contains(PathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var normalized = text.StartsWith("ipp:", StringComparison.OrdinalIgnoreCase)
            ? "http:" + text[4..]
            : text;
        return TryParse(normalized.TrimEnd('/'), out _, out _);
    }

    private static bool IsHttpFamily(string scheme)
        => scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
           || scheme.Equals("ipp", StringComparison.OrdinalIgnoreCase);
}
