/*
 * Holds a keyboard layout as a strictly validated binary block: a four-byte header, three short
 * strings, a key count and nine bytes per key. TryParse and Create share CheckMetadata, CheckKeys
 * and Serialize, so a table received over the wire and one built locally get byte-identical
 * blocks. TryParse also re-serializes what it read and rejects any input that differs from the
 * result. Because only canonical bytes are stored, the SHA-256 Id, equality and hashing all follow
 * from the block itself. Lookups, coverage checks and JSON export then read the validated key
 * list.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>Immutable, canonical, bounded table of host character layout keys.</summary>
public sealed class KeyboardLayoutTable : IEquatable<KeyboardLayoutTable>
{
    public const byte FormatVersion = 1;
    public const int MaxBytes = 1024;
    private const int MaxSourceIdBytes = 100;
    private const int MaxLanguageBytes = 35;
    private const int MaxNameBytes = 96;
    private const int MaxKeys = 51;
    /// <summary>
    /// One usage byte plus four 16-bit outputs.
    /// </summary>
    private const int KeySize = 9;
    /// <summary>
    /// Two or three letters, then hyphen-separated subtags of 1 to 8 letters or digits; "en-US"
    /// matches, "e" and "en_US" do not.
    /// </summary>
    private static readonly Regex s_language = new("\\A[A-Za-z]{2,3}(-[A-Za-z0-9]{1,8})*\\z", RegexOptions.CultureInvariant);
    private static readonly JsonSerializerOptions s_json = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Reached only after validation and serialization, so every instance holds checked data and
    /// its own canonical bytes.
    /// </summary>
    private KeyboardLayoutTable(
        KeyboardPlatform platform,
        KeyboardShape shape,
        string sourceId,
        string language,
        string name,
        KeyboardLayoutKey[] keys,
        byte[] bytes)
    {
        Platform = platform;
        Shape = shape;
        SourceId = sourceId;
        Language = language;
        Name = name;
        Keys = Array.AsReadOnly(keys);
        _bytes = bytes;
        // Computed from the canonical bytes, so two tables with the same content always get the
        // same Id.
        Id = Convert.ToHexStringLower(SHA256.HashData(bytes));
        HasDeadKeys = keys.Any(key => key.Base == KeyboardLayoutKey.Dead
            || key.Shift == KeyboardLayoutKey.Dead
            || key.Caps == KeyboardLayoutKey.Dead
            || key.ShiftCaps == KeyboardLayoutKey.Dead);
    }

    public KeyboardPlatform Platform { get; }

    public KeyboardShape Shape { get; }

    public string SourceId { get; }

    public string Language { get; }

    public string Name { get; }

    public IReadOnlyList<KeyboardLayoutKey> Keys { get; }

    /// <summary>Full SHA-256 of the canonical block.</summary>
    public string Id { get; }

    /// <summary>
    /// The first 12 hex characters, that is 48 bits of the hash.
    /// </summary>
    public string ShortId => Id[..12];

    public bool HasDeadKeys { get; }

    private readonly byte[] _bytes;

    /// <summary>Parses exactly one canonical version-1 table. Trailing bytes and invalid metadata are malformed.</summary>
    public static bool TryParse(
        ReadOnlySpan<byte> bytes,
        [NotNullWhen(true)] out KeyboardLayoutTable? table,
        out string error)
    {
        table = null;
        // Rejects oversized input before any field is read.
        if (bytes.Length > MaxBytes)
        {
            return Invalid("layout block is too large", out error);
        }

        SpanReader reader = new(bytes);
        if (!reader.TryU8(out byte version) || version != FormatVersion)
        {
            return Invalid("invalid layout version", out error);
        }

        // The reserved byte must be zero, which keeps a single valid encoding for the header.
        if (!reader.TryU8(out byte platform) || !reader.TryU8(out byte shape)
            || !reader.TryU8(out byte reserved) || reserved != 0)
        {
            return Invalid("truncated layout header or nonzero reserved byte", out error);
        }

        if (!reader.TryShortString(1, MaxSourceIdBytes, out string? sourceId))
        {
            return Invalid("invalid layout source id", out error);
        }

        if (!reader.TryShortString(2, MaxLanguageBytes, out string? language))
        {
            return Invalid("invalid layout language", out error);
        }

        if (!reader.TryShortString(0, MaxNameBytes, out string? name))
        {
            return Invalid("invalid layout name", out error);
        }

        // A count of 0 or more than 51 is rejected before the key array is allocated.
        if (!reader.TryU8(out byte count) || count is < 1 or > MaxKeys)
        {
            return Invalid("invalid layout key count", out error);
        }

        KeyboardLayoutKey[] keys = new KeyboardLayoutKey[count];
        for (int index = 0; index < keys.Length; index++)
        {
            if (!reader.TryU8(out byte usage) || !reader.TryU16(out ushort output)
                || !reader.TryU16(out ushort shifted) || !reader.TryU16(out ushort caps)
                || !reader.TryU16(out ushort shiftedCaps))
            {
                return Invalid("truncated layout key", out error);
            }

            keys[index] = new KeyboardLayoutKey(usage, output, shifted, caps, shiftedCaps);
        }
        // Input must end right after the last key.
        if (reader.Remaining != 0)
        {
            return Invalid("trailing bytes after layout keys", out error);
        }

        // Values are checked only after the whole block has been read. Metadata is checked first,
        // and only the first problem found is reported.
        string? problem = CheckMetadata((KeyboardPlatform)platform, (KeyboardShape)shape, sourceId!, language!, name!)
            ?? CheckKeys(keys);
        if (problem is not null)
        {
            return Invalid(problem, out error);
        }

        // Re-encoding and comparing rejects any input that decodes to valid values but is not
        // byte-for-byte what Serialize would write, so each layout has exactly one accepted block
        // and one Id.
        byte[] canonical = Serialize((KeyboardPlatform)platform, (KeyboardShape)shape, sourceId!, language!, name!, keys);
        if (!bytes.SequenceEqual(canonical))
        {
            return Invalid("layout is not canonical", out error);
        }

        // The stored block equals the input at this point.
        table = new KeyboardLayoutTable((KeyboardPlatform)platform, (KeyboardShape)shape, sourceId!, language!, name!, keys, canonical);
        error = string.Empty;
        return true;
    }

    /// <summary>Creates the exact same validated and canonical representation used for wire-received tables.</summary>
    public static KeyboardLayoutTable Create(
        KeyboardPlatform platform,
        KeyboardShape shape,
        string sourceId,
        string language,
        string name,
        IEnumerable<KeyboardLayoutKey> keys)
    {
        ArgumentNullException.ThrowIfNull(sourceId);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(keys);

        // Takes at most 52 keys, so an overlong or endless sequence is bounded and still fails the
        // count check. It also gives the table its own array that the caller can't change.
        KeyboardLayoutKey[] copied = keys.Take(MaxKeys + 1).ToArray();
        string? problem = CheckMetadata(platform, shape, sourceId, language, name) ?? CheckKeys(copied);
        if (problem is not null)
        {
            throw new ArgumentException(problem);
        }
        byte[] bytes = Serialize(platform, shape, sourceId, language, name, copied);
        return new KeyboardLayoutTable(platform, shape, sourceId, language, name, copied, bytes);
    }

    /// <summary>Returns a copy of the canonical wire block.</summary>
    public byte[] ToBytes() => (byte[])_bytes.Clone();

    /// <summary>Returns the outputs for a physical USB usage, if present.</summary>
    public bool TryGet(byte usage, out KeyboardLayoutKey key)
    {
        // Linear scan over at most 51 keys; usages are strictly ascending, so the first match is
        // the only one.
        foreach (var candidate in Keys)
        {
            if (candidate.Usage == usage)
            {
                key = candidate;
                return true;
            }
        }

        key = default;
        return false;
    }

    /// <summary>Whether another fully configured host layout reproduces this complete four-level model.</summary>
    public bool IsCoveredBy(KeyboardLayoutTable other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Every key here must appear in other with all five fields equal, while other may have
        // extra keys. So the check is one-way: a 3-key table can be covered by a 40-key table but
        // not the reverse.
        return Keys.All(key => other.TryGet(key.Usage, out KeyboardLayoutKey candidate) && candidate == key);
    }

    /// <summary>Versioned presentation form.</summary>
    public string ToJson()
    {
        // Usage is written as two hex digits, such as 0x04, and an output of 0 becomes null in the
        // JSON.
        var document = new
        {
            Version = FormatVersion,
            Platform = Platform.ToString(),
            Shape = Shape.ToString(),
            SourceId,
            Language,
            Name,
            Id,
            ShortId,
            HasDeadKeys,
            Keys = Keys.Select(key => new
            {
                Usage = $"0x{key.Usage:X2}",
                Base = DescribeOutput(key.Base),
                Shift = DescribeOutput(key.Shift),
                Caps = DescribeOutput(key.Caps),
                ShiftCaps = DescribeOutput(key.ShiftCaps),
            }),
        };
        return JsonSerializer.Serialize(document, s_json);
    }

    /// <summary>
    /// Canonical blocks make byte equality the same as content equality.
    /// </summary>
    public bool Equals(KeyboardLayoutTable? other) =>
        other is not null && _bytes.AsSpan().SequenceEqual(other._bytes);

    public override bool Equals(object? obj) => obj is KeyboardLayoutTable other && Equals(other);

    /// <summary>
    /// Id is derived from the same bytes Equals compares, so equal tables hash alike.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id);

    /// <summary>
    /// A valid output is never a surrogate, so each one maps to a single char.
    /// </summary>
    private static string? DescribeOutput(ushort output) => output switch
    {
        KeyboardLayoutKey.None => null,
        KeyboardLayoutKey.Dead => "dead",
        _ => ((char)output).ToString(),
    };

    private static bool Invalid(string problem, out string error)
    {
        error = problem;
        return false;
    }

    private static string? CheckMetadata(
        KeyboardPlatform platform,
        KeyboardShape shape,
        string sourceId,
        string language,
        string name)
    {
        // Platform must be 1 or 2 and shape 0 to 3; TryParse casts raw bytes to these enums, so
        // the check covers any byte value.
        if ((byte)platform is < 1 or > 2)
        {
            return "invalid layout platform";
        }
        if ((byte)shape > 3)
        {
            return "invalid layout shape";
        }
        // Printable ASCII with no space, so the character count equals the UTF-8 byte count, which
        // Serialize relies on.
        if (sourceId.Length is < 1 or > MaxSourceIdBytes || sourceId.Any(c => c is < '!' or > '~'))
        {
            return "invalid layout source id";
        }
        // The regex only accepts ASCII, so language length is also its byte count.
        if (language.Length is < 2 or > MaxLanguageBytes || !s_language.IsMatch(language))
        {
            return "invalid layout language";
        }
        if (!IsValidName(name))
        {
            return "invalid layout name";
        }
        return null;
    }

    private static bool IsValidName(string name)
    {
        // UTF-8 never uses fewer bytes than UTF-16 code units, so more than 96 chars is always too
        // long.
        if (name.Length > MaxNameBytes)
        {
            return false;
        }
        int index = 0;
        while (index < name.Length)
        {
            // TryGetRuneAt fails on a lone surrogate. Control, bidi, BOM and FFFE/FFFF code points
            // are rejected anywhere in the name, while an empty name passes.
            if (!Rune.TryGetRuneAt(name, index, out Rune rune) || Rune.IsControl(rune) || IsBidiControl(rune.Value)
                || rune.Value is 0xFEFF or 0xFFFE or 0xFFFF)
            {
                return false;
            }
            // Advances by 1 or 2 chars, so a surrogate pair is checked once as a single rune.
            index += rune.Utf16SequenceLength;
        }
        // The real limit is in bytes: 48 Cyrillic letters take 96 bytes and pass, while 49 take 98
        // and fail.
        return Encoding.UTF8.GetByteCount(name) <= MaxNameBytes;
    }

    private static string? CheckKeys(ReadOnlySpan<KeyboardLayoutKey> keys)
    {
        if (keys.Length is < 1 or > MaxKeys)
        {
            return "invalid layout key count";
        }
        // Starting at 0 also rejects usage 0. Strict ascent rules out duplicates, which keeps each
        // block canonical.
        byte previous = 0;
        foreach (var key in keys)
        {
            if (!KeyboardUsages.IsCharacter(key.Usage))
            {
                return $"usage 0x{key.Usage:X2} is not a character key";
            }
            if (key.Usage <= previous)
            {
                return "layout usages are not strictly ascending";
            }
            if (!IsValidOutput(key.Base) || !IsValidOutput(key.Shift)
                || !IsValidOutput(key.Caps) || !IsValidOutput(key.ShiftCaps))
            {
                return "invalid layout key output";
            }
            previous = key.Usage;
        }
        return null;
    }

    private static bool IsValidOutput(ushort value)
    {
        // 0 and 1 stay valid as None and Dead. Other C0 controls, DEL and C1 controls, surrogates,
        // and the FDD0-FDEF and FFFE-FFFF noncharacters are rejected, so 0x0041 passes and 0x0009
        // fails.
        bool forbidden = value is (>= 2 and <= 0x001F) or (>= 0x007F and <= 0x009F)
            or (>= 0xD800 and <= 0xDFFF)
            or (>= 0xFDD0 and <= 0xFDEF)
            or (>= 0xFFFE and <= 0xFFFF);
        return !forbidden && !IsBidiControl(value);
    }

    /// <summary>
    /// Covers the embedding and override controls U+202A-U+202E and the isolates U+2066-U+2069.
    /// </summary>
    private static bool IsBidiControl(int value) =>
        value is (>= 0x202A and <= 0x202E) or (>= 0x2066 and <= 0x2069);

    private static byte[] Serialize(
        KeyboardPlatform platform,
        KeyboardShape shape,
        string sourceId,
        string language,
        string name,
        ReadOnlySpan<KeyboardLayoutKey> keys)
    {
        // Eight bytes are four header bytes, one count byte and one length byte per string. For
        // example, "abc", "en-US", an empty name and 2 keys give 8+3+5+0+18 = 34, and the largest
        // valid table is 8+100+35+96+51*9 = 698 bytes, under MaxBytes.
        byte[] bytes = new byte[8 + sourceId.Length + language.Length + Encoding.UTF8.GetByteCount(name) + keys.Length * KeySize];
        SpanWriter writer = new(bytes);
        writer.U8(FormatVersion);
        writer.U8((byte)platform);
        writer.U8((byte)shape);
        writer.U8(0);
        writer.ShortString(sourceId);
        writer.ShortString(language);
        writer.ShortString(name);
        // The count is at most 51, so the cast never truncates.
        writer.U8((byte)keys.Length);
        foreach (var key in keys)
        {
            writer.U8(key.Usage);
            writer.U16(key.Base);
            writer.U16(key.Shift);
            writer.U16(key.Caps);
            writer.U16(key.ShiftCaps);
        }
        return bytes;
    }
}
