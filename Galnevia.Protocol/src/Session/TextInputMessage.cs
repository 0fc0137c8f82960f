/*
 * Defines the text-input frame and the check that decides whether its text may be typed on the
 * Server: non-empty, at most MaxTextBytes of UTF-8, only well-formed scalar values and no control
 * characters.
 */
using System.Text;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// A TEXT INPUT frame (type '=') - the Viewer types a string, the Server
/// gets it as keyboard input.
/// </summary>
public sealed record TextInputMessage(string Text) : SessionMessage(SessionMessageType.TextInput)
{
    /// <summary>The longest text accepted, in bytes of UTF-8.</summary>
    public const int MaxTextBytes = 1024;

    /// <summary>The type's name alone - the text itself is not shown.</summary>
    public override string ToString() => "TextInputMessage";

    /// <summary>
    /// Whether the text is one the host will type, whole or refused: 1 to
    /// 1024 bytes of UTF-8, and no control character - a carriage return or
    /// tab among the Server's keystrokes would do more than type.
    /// </summary>
    public static bool IsValidText(string text)
    {
        // Each UTF-16 char encodes to at least one UTF-8 byte, so more than 1024 chars can never
        // fit and is refused before the scan.
        if (string.IsNullOrEmpty(text) || text.Length > MaxTextBytes)
        {
            return false;
        }
        // Unpaired surrogates are rejected: Encoding.UTF8 would substitute
        // the replacement character for them, a character the sender never sent.
        int bytes = 0;
        for (int i = 0; i < text.Length;)
        {
            // Rune.IsControl covers tab, carriage return and line feed as well as the other C0 and
            // C1 codes.
            if (!System.Text.Rune.TryGetRuneAt(text, i, out var rune) || System.Text.Rune.IsControl(rune))
            {
                return false;
            }
            bytes += rune.Utf8SequenceLength;
            // A supplementary character advances two chars and adds four bytes.
            i += rune.Utf16SequenceLength;
        }
        // The total is summed per scalar, so 400 euro signs pass the length check at 400 chars but
        // need 1200 bytes and are refused here.
        return bytes <= MaxTextBytes;
    }

    public override TextInputMessage Copy() => this with { };
}
