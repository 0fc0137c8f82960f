/*
 * Turns typed device numbers into a canonical nine-digit string and displays them in three groups.
 * Normalize strips the allowed separators and rejects anything else. Format builds on Normalize
 * and falls back to the raw text when normalising fails.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>
/// The nine-digit number a user reads off one device and types into another. Formatted groups of three,
/// separated by spaces.
/// </summary>
public static class DeviceNumber
{
    /// <summary>The length of the number.</summary>
    public const int Digits = 9;

    /// <summary>The smallest number: the first valid one.</summary>
    public const int Smallest = 100_000_000;

    /// <summary>The largest number.</summary>
    public const int Largest = 999_999_999;

    /// <summary>The canonical form of <paramref name="number"/>: three groups of three digits separated by spaces.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="number"/> is <see langword="null"/>.</exception>
    public static string Format(string number)
    {
        ArgumentNullException.ThrowIfNull(number);

        // Text that does not normalise is returned exactly as given. For example, "12 34" comes
        // back unchanged rather than raising an error.
        if (Normalize(number) is not { } canonical)
        {
            return number;
        }

        // Example: "123-456789" normalises to "123456789" and is returned as "123 456 789".
        return $"{canonical[..3]} {canonical[3..6]} {canonical[6..]}";
    }

    /// <summary>
    /// The nine digits of <paramref name="text"/> — spaces, hyphens and non-breaking spaces are ignored,
    /// everything else is rejected. <see langword="null"/> when the text does not hold exactly nine digits or
    /// starts with zero.
    /// </summary>
    public static string? Normalize(string? text)
    {
        // A hostile REST body can carry millions of spaces within the agreed size bound; rejecting an overlong
        // candidate before walking it keeps the canonicalisation linear in a small constant.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 3 * Digits)
        {
            // Empty or whitespace-only text, and anything over 27 characters, yields null.
            return null;
        }

        // A fixed nine-slot buffer on the stack collects the digits, so no heap allocation happens
        // until the result string is built.
        Span<char> digits = stackalloc char[Digits];
        var count = 0;

        foreach (var character in text)
        {
            switch (character)
            {
                // Separators are skipped wherever they occur, even repeated, leading or trailing,
                // so "  123--456 789 " still yields nine digits.
                case ' ' or '-' or '\u00A0':
                    continue;
                // The guard keeps the buffer from overflowing: a tenth digit fails the when
                // clause, falls to the default case and makes the result null.
                case >= '0' and <= '9' when count < Digits:
                    digits[count++] = character;
                    continue;
                default:
                    // Any other character rejects the whole text, including letters, dots and
                    // other Unicode digits.
                    return null;
            }
        }

        // Fewer than nine digits, or a first digit of zero, gives null. So "012345678" is refused
        // even though it has nine digits.
        return count != Digits || digits[0] == '0'
            ? null
            : new string(digits);
    }
}
