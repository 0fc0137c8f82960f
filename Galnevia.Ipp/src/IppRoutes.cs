/*
 * Builds and parses the /ipp/print/{id} paths of the virtual printers. PrinterPath and JobPath
 * create paths, TryMatch maps a request path to a printer id, and TryGetJobId reads the job number
 * back out of a URI ending in a JobPath-style tail.
 */
using System.Globalization;

namespace Galnevia.Ipp;

/// <summary>URL shapes for the virtual printers.</summary>
internal static class IppRoutes
{
    public const string Prefix = "/ipp/print/";

    public static string PrinterPath(string printerId) => Prefix + printerId;

    public static string JobPath(string printerId, int jobId) =>
        $"{Prefix}{printerId}/jobs/{jobId}";

    /// <summary>True for the bare <c>/ipp/print/{ID}</c> and its tolerated forms:
    /// one trailing slash and a <c>/jobs/{N}[/]</c> job path.</summary>
    public static bool TryMatch(string path, out string printerId)
    {
        printerId = string.Empty;
        if (!path.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }
        var tail = path.AsSpan(Prefix.Length);
        // Only the first slash after the prefix matters; for "abc/jobs/7/" it is at index 3, so id
        // is "abc" and rest is "/jobs/7/".
        var slash = tail.IndexOf('/');
        var id = slash < 0 ? tail : tail[..slash];
        // Keeps the leading slash in rest so it can be compared as a whole against "/" and
        // "/jobs/N".
        var rest = slash < 0 ? [] : tail[slash..];
        if (!IppPrinterDescription.IsValidId(id.ToString()))
        {
            return false;
        }
        if (!rest.IsEmpty
            && !rest.SequenceEqual("/".AsSpan())
            && !IsJobTail(rest))
        {
            return false;
        }
        // Assigned only on success; every failing path leaves printerId empty.
        printerId = id.ToString();
        return true;
    }

    /// <summary>
    /// Pulls the <c>/jobs/N</c> number out of a job-uri (our own minted form).
    /// </summary>
    public static bool TryGetJobId(string jobUri, out int jobId)
    {
        jobId = 0;
        // Null, empty and URIs longer than 2048 characters fail before any scanning.
        if (string.IsNullOrEmpty(jobUri) || jobUri.Length > 2048)
        {
            return false;
        }
        var qm = jobUri.IndexOfAny(['?', '#']);
        var body = (qm < 0 ? jobUri : jobUri[..qm]).AsSpan().TrimEnd('/');
        // LastIndexOf makes the final "/jobs/" segment win if the text contains several.
        var slash = body.LastIndexOf("/jobs/".AsSpan());
        if (slash < 0)
        {
            return false;
        }
        // NumberStyles.None rejects signs, spaces and separators, values beyond int range fail
        // TryParse, and the > 0 test rejects 0.
        return int.TryParse(body[(slash + "/jobs/".Length)..], NumberStyles.None,
                   CultureInfo.InvariantCulture, out jobId) && jobId > 0;
    }

    private static bool IsJobTail(ReadOnlySpan<char> tail)
    {
        if (!tail.StartsWith("/jobs/".AsSpan(), StringComparison.Ordinal))
        {
            return false;
        }
        var n = tail["/jobs/".Length..];
        if (!n.IsEmpty && n[^1] == '/')
        {
            n = n[..^1];
        }
        // Ten digits is the length of int.MaxValue; an empty number, as in "/jobs/", fails.
        if (n.IsEmpty || n.Length > 10)
        {
            return false;
        }
        foreach (var ch in n)
        {
            // Only ASCII 0–9 pass; digits from other scripts are rejected.
            if (ch is < '0' or > '9')
            {
                return false;
            }
        }
        return true;
    }
}
