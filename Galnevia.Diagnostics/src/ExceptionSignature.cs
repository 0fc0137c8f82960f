/*
 * Derives from an exception what a report needs: a frame that locates it, a short hashed signature
 * that groups like failures, a one-line message chain and a scrubbed, capped full description.
 * Where walks the cause chain and parses each exception's textual stack trace through Frames,
 * preferring the first frame under the own namespace prefix. Compute(Exception) feeds the caught
 * type, the root cause's type and that frame into the string overload, which callers also use
 * directly for failures with no exception. The exception signature depends only on those types and
 * the frame, never on message text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace Galnevia.Diagnostics;

/// <summary>What together identifies a failure (type + the innermost own-code frame — <see cref="ExceptionSignature.Compute(Exception)"/>)
/// and what to say about it (the message, the full cause chain).</summary>
/// <remarks>
/// The frame is the <em>innermost own code</em> — the first frame that is our code, walking each exception's stack
/// down the cause chain — with a fallback to the first frame seen when the chain has none. The "own code" cut keeps
/// framework plumbing from making unrelated bugs share one signature. A throw through no own code at all (an
/// HttpClient timeout, say) is all we have, and is all we claim.
/// </remarks>
public static class ExceptionSignature
{
    /// <summary>A cap on the described stack — the stack is the report's one bulky field.</summary>
    public const int MaxStackLength = 16 * 1024;

    /// <summary>The prefix of our own frames.</summary>
    private const string OwnCode = "Galnevia.";

    /// <summary>The first own-code frame found walking the cause chain from the outermost exception; otherwise the
    /// first frame seen at all.</summary>
    public static string? Where(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Remembers the very first frame across the whole chain, so a chain with no own-code frame
        // still yields the outermost stack's top frame, or the next exception's when the outer
        // stack is empty.
        string? firstExternal = null;
        for (var e = exception; e is not null; e = e.InnerException)
        {
            foreach (var frame in Frames(e.StackTrace))
            {
                firstExternal ??= frame;

                // Ordinal prefix test including the dot, so "Galnevia.Diagnostics.X" counts but
                // "GalneviaX.Y" does not.
                if (frame.StartsWith(OwnCode, StringComparison.Ordinal))
                {
                    return frame;
                }
            }
        }

        // Null only when no exception in the chain has a parsable frame, e.g. an exception that
        // was constructed but never thrown.
        return firstExternal;
    }

    /// <summary>
    /// The <em>consolidation grain</em>: crashes that came from the same exception type thrown from the same frame are "the
    /// same crash" — <c>{caught type} | {root exception type} | {frame}</c>. The root type is the cause chain's innermost
    /// exception.
    /// </summary>
    public static string Compute(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var caught = exception.GetType().FullName ?? exception.GetType().Name;

        // The cause chain's root type, whether there is one level of cause or five.
        var root = exception;
        while (root.InnerException is not null)
        {
            root = root.InnerException;
        }

        var innerType = root.GetType().FullName;
        // The string overload joins the three parts with "|", hashes them with SHA-256 and keeps 6
        // bytes as 12 lowercase hex characters; a null frame or null root FullName hashes as an
        // empty part.
        return Compute(caught, innerType, Where(exception));
    }

    /// <summary>
    /// The grain for a failure that has no exception at all. The <em>type of failure</em> stands where the caught type
    /// would, and the detail rides in the inner-type slot.
    /// </summary>
    public static string Compute(string type, string? detail, string? where) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(type + "|" + (detail ?? string.Empty) + "|" + (where ?? string.Empty))).AsSpan(0, 6));

    /// <summary>The exception's full structure — the chain "caused by" the head, each with its stack — scrubbed.</summary>
    public static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        string text;
        // ToString includes inner exceptions and their stacks; if it throws, only the type and
        // message are kept.
        try { text = exception.ToString(); }
        catch (Exception e) when (e is not OutOfMemoryException) { text = exception.GetType().FullName + ": " + exception.Message; }

        // Line endings become "\n" before scrubbing, and the cap applies to the scrubbed text, so
        // a 20,000-character result becomes its first 16,384 characters plus "\n...".
        text = Scrub.Text(text.ReplaceLineEndings("\n"));
        return text.Length > MaxStackLength ? text[..MaxStackLength] + "\n..." : text;
    }

    /// <summary>
    /// The whole failure as one line: every message in the chain, outermost first. The outermost is often a wrapper
    /// that says nothing about it — the cause is where the failure is.
    /// </summary>
    public static string Message(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var sb = new StringBuilder();
        for (var e = exception; e is not null; e = e.InnerException)
        {
            // Outermost to innermost, joined with " <- ", e.g. "Request failed <- Connection
            // refused"; a multi-line message is flattened with spaces.
            if (sb.Length > 0) sb.Append(" <- ");
            sb.Append(e.Message.ReplaceLineEndings(" "));
            // Checked after appending, so the text can pass 1000 characters by one whole message
            // before the remaining causes are dropped.
            if (sb.Length > 1000) break;
        }

        return Scrub.Text(sb.ToString());
    }

    /// <summary>"Namespace.Type.Method" from each "   at Namespace.Type.Method(args) in path:line" line.</summary>
    private static IEnumerable<string> Frames(string? stackTrace)
    {
        if (string.IsNullOrEmpty(stackTrace))
        {
            yield break;
        }

        // Splitting on "\n" alone leaves any "\r" at line ends; the Trim below removes it.
        foreach (var line in stackTrace.Split('\n'))
        {
            var rest = line.Trim();
            // Only trimmed lines starting with "at " are frames; separator lines between inner
            // stacks are skipped.
            if (!rest.StartsWith("at ", StringComparison.Ordinal))
            {
                continue;
            }

            rest = rest[3..];
            var paren = rest.IndexOf('(');
            if (paren > 0)
            {
                rest = rest[..paren];
            }

            var space = rest.IndexOf(' ');
            if (space > 0)
            {
                rest = rest[..space];
            }

            if (rest.Length > 0)
            {
                yield return rest;
            }
        }
    }
}
