/*
 * Walks and builds blocks of optional entries, each being a one-byte tag, a two-byte value length
 * and the value, with tags strictly rising. The private EntryReader enforces that rule on every
 * step, and IsWellFormed, TryGetValue and CanAppend each drive it over the whole block.
 * DeviceParameterWriter enforces the same order when laying entries, and each entry type uses its
 * own writer for its single entry.
 */
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// Reads the optional entries at the end of a message that opens a connection and of the
/// controller's message, both made of entries in ascending tag order.
/// </summary>
/// <remarks>
/// A reader skips an entry whose tag it does not ask for, and a writer omits an entry it has
/// nothing to say about.
/// </remarks>
public static class DeviceParameters
{
    /// <summary>The size of the header of one entry in the block: the tag and the value length.</summary>
    public const int EntryHeaderSize = 1 + 2;

    /// <summary>True when the block is a sequence of entries: unique tags in ascending order.</summary>
    public static bool IsWellFormed(ReadOnlySpan<byte> block)
    {
        var entries = new EntryReader(block);
        while (!entries.AtEnd)
            if (!entries.TryNext(out _, out _)) return false;

        // An empty block has no entries and counts as well formed.
        return true;
    }

    /// <summary>
    /// Gets the value of the entry with the tag; returns false when the entry is absent or the
    /// block is not a sequence of entries.
    /// </summary>
    public static bool TryGetValue(ReadOnlySpan<byte> block, byte tag,
        out ReadOnlySpan<byte> value)
    {
        value = default;
        var found = false;

        // The walk goes on after a match so that the whole block is checked; a malformed entry
        // after the wanted one still makes the call fail.
        var entries = new EntryReader(block);
        while (!entries.AtEnd)
        {
            if (!entries.TryNext(out var entryTag, out var entryValue))
            {
                // Clears any value found earlier, so a failed call never hands back a span into a
                // block judged malformed.
                value = default;
                return false;
            }

            if (entryTag == tag)
            {
                value = entryValue;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// True when the block is a sequence of entries whose tags all lie below the tag, so
    /// another entry with that tag may be appended at the end without breaking the order.
    /// </summary>
    internal static bool CanAppend(ReadOnlySpan<byte> block, byte tag)
    {
        // Starts below every byte value, so an empty block accepts any tag, including 0.
        var previous = -1;
        var entries = new EntryReader(block);
        while (!entries.AtEnd)
        {
            if (!entries.TryNext(out var entryTag, out _)) return false;
            previous = entryTag;
        }

        // Example: a block whose last entry has tag 0x01 accepts 0x81, but one ending in 0x81 does
        // not, since the new tag must rise strictly.
        return previous < tag;
    }

    /// <summary>Throws <see cref="ArgumentException"/> carrying the reason when there is one.</summary>
    internal static void ThrowIfInvalid(string? error)
    {
        if (error is not null) throw new ArgumentException(error);
    }

    /// <summary>
    /// Walks the entries of a block; stops at the first entry that does not fit or whose tag
    /// does not rise above the previous one's.
    /// </summary>
    private ref struct EntryReader(ReadOnlySpan<byte> block)
    {
        private SpanReader _reader = new(block);
        /// <summary>
        /// Held as an int so that -1 can mean no entry yet; this lets tag 0 pass and makes a
        /// repeated tag a malformed block.
        /// </summary>
        private int _previousTag = -1;

        public readonly bool AtEnd => _reader.Remaining == 0;

        public bool TryNext(out byte tag, out ReadOnlySpan<byte> value)
        {
            value = default;
            // The checks run in order: a tag, a tag above the previous one, a length, then exactly
            // that many bytes. A length reaching past the end of the block fails rather than being
            // cut short.
            if (!_reader.TryU8(out tag) || tag <= _previousTag
                || !_reader.TryU16(out var length) || !_reader.TryBytes(length, out value))
            {
                return false;
            }

            // Updated only after the whole entry has been read.
            _previousTag = tag;
            return true;
        }
    }
}

/// <summary>
/// Lays entries into a destination buffer in ascending tag order; one writer shared by every
/// entry type.
/// </summary>
public ref struct DeviceParameterWriter(Span<byte> destination)
{
    private SpanWriter _writer = new(destination);
    /// <summary>
    /// Starts at -1 so the first entry may use any tag; each Reserve raises it.
    /// </summary>
    private int _previousTag = -1;

    /// <summary>The bytes laid so far.</summary>
    public readonly int Length => _writer.Position;

    /// <summary>
    /// Lays the entry with the tag; throws when an entry with the tag or a higher one has
    /// already been laid, or when the value is longer than 65 535 bytes.
    /// </summary>
    public void Add(byte tag, ReadOnlySpan<byte> value)
        => value.CopyTo(Reserve(tag, value.Length));

    /// <summary>
    /// Lays the header of the entry and returns the window in which its value is to be written;
    /// throws when an entry with the tag or a higher one has already been laid, or when the
    /// value length is out of range.
    /// </summary>
    public Span<byte> Reserve(byte tag, int valueLength)
    {
        // Equal tags are refused as well as lower ones, so the output stays readable by
        // EntryReader, which treats a repeated tag as malformed.
        if (tag <= _previousTag)
            throw new ArgumentException("Tags must be added in strictly ascending order.", nameof(tag));
        // The length field is two bytes, so 65535 is the largest value. Both checks come before
        // any byte is written, so a refused entry leaves the destination untouched.
        if (valueLength is < 0 or > ushort.MaxValue)
            throw new ArgumentException("The value of an entry is at most 65535 bytes long.",
                nameof(valueLength));

        _writer.U8(tag);
        _writer.U16((ushort) valueLength);
        _previousTag = tag;
        // The caller must fill the whole returned window, since the header already promises
        // valueLength bytes.
        return _writer.Reserve(valueLength);
    }
}
