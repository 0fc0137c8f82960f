/*
 * Reads and writes the entry with tag 0x81, which lists the processes holding a resource the
 * device could not take. To read, DeviceOccupantsParameters finds its value in a block through
 * DeviceParameters.TryGetValue, reads a resource string and a count, then passes the same reader
 * to DeviceOccupant.TryRead once per occupant. To write, Error is checked first, then ValueSize
 * sizes a single entry reserved through a DeviceParameterWriter, and each occupant writes itself
 * into that window. Every size and limit is counted in UTF-8 bytes, never in characters.
 */
using System.Text;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// One holder of a shared resource the device could not take, and what can be done about it.
/// </summary>
/// <param name="Token">The handle by which the occupant is acted on; zero when nothing can be done to it.</param>
/// <param name="Flags">What can be done to the occupant.</param>
/// <param name="ProcessId">The operating system process that holds the resource open, zero when unknown.</param>
/// <param name="Image">
/// The executable image name; not validated beyond its length, since the operating system's
/// value must pass back unchanged.
/// </param>
/// <param name="Name">
/// The human readable description of the occupant, or an empty string; not validated for the
/// same reason.
/// </param>
public readonly record struct DeviceOccupant(
    uint Token,
    DeviceOccupantFlags Flags,
    uint ProcessId,
    string Image,
    string Name)
{
    /// <summary>The maximum length of the <see cref="Image"/> in bytes of UTF-8.</summary>
    public const int MaxImageBytes = 64;

    /// <summary>The maximum length of the <see cref="Name"/> in bytes of UTF-8.</summary>
    public const int MaxNameBytes = 96;

    // token, flags, process, and two length prefixes; the strings are added separately
    private const int FixedSize = 4 + 1 + 4 + 1 + 1;

    /// <summary>True when the occupant holds a token and can be closed cooperatively.</summary>
    public bool CanBeClosed
        => Token != 0 && Flags.HasFlag(DeviceOccupantFlags.CanClose);

    /// <summary>True when the occupant holds a token and can be terminated.</summary>
    public bool CanBeEnded
        => Token != 0 && Flags.HasFlag(DeviceOccupantFlags.CanEnd);

    /// <summary>Null when valid, otherwise the reason the occupant cannot be written.</summary>
    internal string? Error
    {
        get
        {
            // Nulls are rejected first because Encoding.UTF8.GetByteCount throws on a null string,
            // and a DeviceOccupant built with default has both strings null.
            if (Image is null || Name is null)
                return "The image and the name of an occupant must not be missing.";

            // Limits are in bytes, not characters: 32 characters of two UTF-8 bytes each make 64
            // bytes and just fit, while 33 such characters fail.
            var imageBytes = Encoding.UTF8.GetByteCount(Image);
            // An empty image is refused, matching the minimum of 1 that TryRead passes, so
            // whatever Write lays can also be read back.
            if (imageBytes is < 1 or > MaxImageBytes)
                return $"The image of an occupant is 1 to {MaxImageBytes} UTF-8 bytes long.";

            // The name may be empty; TryRead reads it with a minimum of 0.
            if (Encoding.UTF8.GetByteCount(Name) > MaxNameBytes)
                return $"The name of an occupant is at most {MaxNameBytes} UTF-8 bytes long.";

            return null;
        }
    }

    /// <summary>The exact size of the occupant in the encoding.</summary>
    internal int EncodedSize
        => FixedSize + Encoding.UTF8.GetByteCount(Image) + Encoding.UTF8.GetByteCount(Name);

    /// <summary>
    /// Reads one occupant; the image is not validated beyond its length, since the operating
    /// system's own image name must pass back through verbatim.
    /// </summary>
    internal static bool TryRead(ref SpanReader reader, out DeviceOccupant occupant)
    {
        // Assigned first because an out parameter must be set on every return, including the early
        // false.
        occupant = default;
        // Fields are read in the order Write lays them; the reader is passed by ref so its
        // position moves past this occupant, ready for the next one.
        if (!reader.TryU32(out var token) || !reader.TryU8(out var rawFlags)
            || !reader.TryU32(out var processId)
            || !reader.TryShortString(1, MaxImageBytes, out var image)
            || !reader.TryShortString(0, MaxNameBytes, out var name))
            return false;

        // The flag byte is cast without a check, so bits with no named DeviceOccupantFlags member
        // pass through unchanged.
        occupant = new DeviceOccupant(token, (DeviceOccupantFlags) rawFlags, processId, image, name);
        return true;
    }

    /// <summary>Writes the occupant; the occupant is valid.</summary>
    internal void Write(ref SpanWriter writer)
    {
        // Nothing is checked here; the caller must already have validated through Error, as
        // DeviceOccupantsParameters.Write does. The field order must match TryRead.
        writer.U32(Token);
        writer.U8((byte) Flags);
        writer.U32(ProcessId);
        writer.ShortString(Image);
        writer.ShortString(Name);
    }
}

/// <summary>
/// What an answer names about a shared resource the device could not take on its own, and what
/// can be done about each holder.
/// </summary>
/// <param name="Resource">
/// The short name of the resource, like <c>microphone</c>; empty when the operating system said
/// nothing. Transmitted and returned verbatim.
/// </param>
/// <param name="Occupants">
/// The holders, in the order the operating system listed them; between 1 and <see cref="MaxOccupants"/>.
/// </param>
public sealed record DeviceOccupantsParameters(
    string Resource,
    IReadOnlyList<DeviceOccupant> Occupants) : IEquatable<DeviceOccupantsParameters>
{
    /// <summary>The entry tag.</summary>
    public const byte Tag = 0x81;

    /// <summary>The maximum length of the <see cref="Resource"/> in bytes of UTF-8.</summary>
    public const int MaxResourceBytes = 64;

    /// <summary>The maximum number of occupants an answer names.</summary>
    public const int MaxOccupants = 8;

    /// <summary>
    /// Returns the first problem found, so GetEncodedSize and Write throw before any size is taken
    /// of a null string or any count is narrowed to a byte.
    /// </summary>
    private string? Error
    {
        get
        {
            if (Resource is null || Occupants is null)
                return "The resource and the list of occupants must not be missing.";
            if (Encoding.UTF8.GetByteCount(Resource) > MaxResourceBytes)
                return $"The resource is at most {MaxResourceBytes} UTF-8 bytes long.";
            // The count is written as one byte, so capping it at MaxOccupants also keeps the byte
            // cast in Write exact.
            if (Occupants.Count is < 1 or > MaxOccupants)
                return $"An answer names 1 to {MaxOccupants} occupants.";
            // Each occupant is checked here, since DeviceOccupant.Write does no checking of its
            // own.
            foreach (var occupant in Occupants)
                if (occupant.Error is { } occupantError)
                    return occupantError;
            return null;
        }
    }

    /// <summary>
    /// Example: the resource microphone is 10 bytes, plus its length byte and the count byte, plus
    /// one occupant with image a.exe and an empty name at 11 + 5 + 0 = 16, giving 1 + 10 + 1 + 16 =
    /// 28. The largest valid value is 1 + 64 + 1 + 8 × 171 = 1434, well within an entry's 65535.
    /// </summary>
    private int ValueSize
        => 1 + Encoding.UTF8.GetByteCount(Resource)
            + 1 + Occupants.Sum(static occupant => occupant.EncodedSize);

    /// <inheritdoc/>
    public bool Equals(DeviceOccupantsParameters? other)
        => other is not null && Resource == other.Resource
            && Occupants.SequenceEqual(other.Occupants);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Hashes the resource and then each occupant in order, so answers that are equal under the
        // content-based Equals above also hash alike; the default record members would compare and
        // hash the list by reference.
        var hash = new HashCode();
        hash.Add(Resource);
        foreach (var occupant in Occupants) hash.Add(occupant);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Reads the answer from the block; returns false when the block is malformed, the entry is
    /// absent, names no occupant or too many, holds an occupant that cannot be read, or does not
    /// end where its occupants end.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> block,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DeviceOccupantsParameters? occupants)
    {
        occupants = null;
        // An absent tag and a malformed block both give false here, so the caller cannot tell them
        // apart.
        if (!DeviceParameters.TryGetValue(block, Tag, out var value)) return false;

        var reader = new SpanReader(value);
        // The count is range-checked before the array is allocated, so a count byte of 0, or of 9
        // and above, is rejected without reading further.
        if (!reader.TryShortString(0, MaxResourceBytes, out var resource)
            || !reader.TryU8(out var count) || count is < 1 or > MaxOccupants)
            return false;

        var list = new DeviceOccupant[count];
        // Every element is filled by DeviceOccupant.TryRead before the array is used; an early
        // false discards the partly filled array.
        for (var i = 0; i < list.Length; i++)
            if (!DeviceOccupant.TryRead(ref reader, out list[i]))
                return false;

        // Bytes left after the last occupant make the entry invalid, so the length in the header
        // must match the occupants exactly.
        if (reader.Remaining != 0) return false;

        occupants = new DeviceOccupantsParameters(resource, list);
        return true;
    }

    /// <summary>Gets the size of the entry without writing it; validates the answer.</summary>
    public int GetEncodedSize()
    {
        // Validated here because ValueSize would throw on null strings, and its result only means
        // something for a valid answer.
        DeviceParameters.ThrowIfInvalid(Error);
        return DeviceParameters.EntryHeaderSize + ValueSize;
    }

    /// <summary>Writes the entry into the destination and returns its size; validates the answer.</summary>
    public int Write(Span<byte> destination)
    {
        DeviceParameters.ThrowIfInvalid(Error);

        // A fresh writer at the start of the destination lays only this entry, so its Length is
        // the header size plus ValueSize. The value goes into the reserved window in the same
        // order TryRead reads it.
        var writer = new DeviceParameterWriter(destination);
        var value = new SpanWriter(writer.Reserve(Tag, ValueSize));
        value.ShortString(Resource);
        value.U8((byte) Occupants.Count);
        foreach (var occupant in Occupants)
            occupant.Write(ref value);

        return writer.Length;
    }

    /// <summary>Copies the entry into a new array.</summary>
    public byte[] ToArray()
    {
        // GetEncodedSize validates, so an invalid answer throws before the array is allocated;
        // Write then validates again.
        var array = new byte[GetEncodedSize()];
        Write(array);
        return array;
    }

    /// <summary>
    /// Adds the entry to a well-formed block whose entries are in ascending tag order and end
    /// below 0x81, and returns the new block; throws when those hold not.
    /// </summary>
    public byte[] AppendTo(ReadOnlySpan<byte> block)
    {
        // The new entry goes at the end, so every existing tag must be below 0x81 for the block to
        // stay in ascending order; an empty block always qualifies.
        if (!DeviceParameters.CanAppend(block, Tag))
            throw new ArgumentException("The block must be well formed and have no entry with tag 0x81 or above.", nameof(block));

        // Copies the block unchanged and writes the entry right after it, so the result is the
        // block's length plus the entry's full encoded size.
        var array = new byte[block.Length + GetEncodedSize()];
        block.CopyTo(array);
        Write(array.AsSpan(block.Length));
        return array;
    }
}
