/*
 * Loads an embedded template DLL and its JSON manifest for one architecture and checks them before
 * use. It checks the manifest identity fields and size, the PE header and checksum offset, and
 * that every editable region fits in the file without overlapping. It also checks that each key
 * entry matches the fixed scan and virtual-key tables, then compares the real SHA-256 and the
 * placeholder cells. Build calls Validate again on its own copy, so bytes that stop matching the
 * manifest are rejected at either point.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Service.Keyboard;

/// <summary>
/// Row is the byte offset of the key's 20-byte row, and Index is its position in the fixed Scans
/// and UsVirtualKeys tables.
/// </summary>
public sealed record KbdTemplateKey(int Index, byte Scan, byte Usage, byte UsVk, int Row);

public sealed class KbdTemplateException : Exception
{
    public KbdTemplateException(string message) : base(message)
    {
    }
}

public sealed class KbdTemplate
{
    private const int KeyCount = 51;
    /// <summary>
    /// 254 bytes hold 127 two-byte scan entries, which is enough for the highest listed scan, 0x7D,
    /// whose entry starts at VscToVk + 250.
    /// </summary>
    private const int ScanTableSize = 254;
    private const int KeyRowsSize = 20;
    private const int DecimalRowSize = 6;
    private const int PePointerOffset = 0x3C;
    /// <summary>
    /// In the PE format the checksum field lies 0x58 bytes after the PE signature.
    /// </summary>
    private const int PeChecksumOffset = 0x58;
    /// <summary>
    /// Scans and UsVirtualKeys are parallel tables: entry i of each must equal the scan and vk of
    /// manifest key i.
    /// </summary>
    private static ReadOnlySpan<byte> Scans => new byte[]
    {
        0x29,0x02,0x03,0x04,0x05,0x06,0x07,0x08,0x09,0x0A,0x0B,0x0C,0x0D,0x10,0x11,0x12,0x13,0x14,
        0x15,0x16,0x17,0x18,0x19,0x1A,0x1B,0x1E,0x1F,0x20,0x21,0x22,0x23,0x24,0x25,0x26,0x27,0x28,
        0x2B,0x2C,0x2D,0x2E,0x2F,0x30,0x31,0x32,0x33,0x34,0x35,0x56,0x73,0x39,0x7D,
    };
    private static ReadOnlySpan<byte> UsVirtualKeys => new byte[]
    {
        0xC0,0x31,0x32,0x33,0x34,0x35,0x36,0x37,0x38,0x39,0x30,0xBD,0xBB,0x51,0x57,0x45,0x52,0x54,
        0x59,0x55,0x49,0x4F,0x50,0xDB,0xDD,0x41,0x53,0x44,0x46,0x47,0x48,0x4A,0x4B,0x4C,0xBA,0xDE,
        0xDC,0x5A,0x58,0x43,0x56,0x42,0x4E,0x4D,0xBC,0xBE,0xBF,0xE2,0xC1,0x20,0xDF,
    };

    private KbdTemplate(KbdArch arch, byte[] bytes, string sha256, int checksumOffset, int vscToVk,
        int decimalRow, KbdTemplateKey[] keys)
    {
        Arch = arch;
        Bytes = bytes;
        Sha256 = sha256;
        ChecksumOffset = checksumOffset;
        VscToVk = vscToVk;
        DecimalRow = decimalRow;
        Keys = Array.AsReadOnly(keys);
    }

    public KbdArch Arch { get; }
    public ReadOnlyMemory<byte> Bytes { get; }
    public string Sha256 { get; }
    public int ChecksumOffset { get; }
    public int VscToVk { get; }
    public int DecimalRow { get; }
    public IReadOnlyList<KbdTemplateKey> Keys { get; }

    public static KbdTemplate Load(KbdArch arch)
    {
        var archName = ArchName(arch);
        var name = $"Galnevia.Keyboard.fvkbd-{archName}";
        try
        {
            // An IOException while reading is reported as KbdTemplateException, and a missing
            // resource already fails that way in OpenResource.
            using var dll = OpenResource($"{name}.dll");
            using var manifest = OpenResource($"{name}.manifest.json");
            using var bytes = new MemoryStream();
            using var text = new StreamReader(manifest);
            dll.CopyTo(bytes);
            return Parse(arch, bytes.ToArray(), text.ReadToEnd());
        }
        catch (IOException ex)
        {
            throw new KbdTemplateException(
                $"Could not read the {archName} keyboard template: {ex.Message}");
        }
    }

    public static KbdTemplate Parse(KbdArch arch, ReadOnlyMemory<byte> dll, string manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var archName = ArchName(arch);
        try
        {
            using var document = JsonDocument.Parse(manifest);
            var root = document.RootElement;
            // The manifest must declare format 2, this architecture and the matching file name.
            if (root.GetProperty("format").GetInt32() != 2
                || root.GetProperty("arch").GetString() != archName
                || root.GetProperty("file").GetString() != $"fvkbd-{archName}.dll")
            {
                throw new KbdTemplateException(
                    $"Expected a format-2 keyboard manifest for fvkbd-{archName}.dll.");
            }

            if (root.GetProperty("size").GetInt32() != dll.Length)
                throw new KbdTemplateException("The keyboard template size differs from the manifest.");
            var sha = root.GetProperty("sha256").GetString();
            // Only the form of the hash text is checked here; the hash of the actual bytes is
            // compared by Validate at the end.
            if (sha is not { Length: 64 } || !sha.All(char.IsAsciiHexDigit))
                throw new KbdTemplateException("The keyboard template manifest has an invalid SHA-256.");

            var bytes = dll.ToArray();
            var checksumOffset = root.GetProperty("checksumOffset").GetInt32();
            CheckPeHeader(bytes, checksumOffset);
            var vscToVk = root.GetProperty("vscToVk").GetInt32();
            var decimalRow = root.GetProperty("decimalRow").GetInt32();
            var keys = ReadKeys(root.GetProperty("keys"));
            CheckRanges(bytes.Length, checksumOffset, vscToVk, decimalRow, keys);
            // The hash is lowercased because Validate compares it ordinally against lowercase hex.
            var template = new KbdTemplate(arch, bytes, sha.ToLowerInvariant(), checksumOffset, vscToVk,
                decimalRow, keys);
            template.Validate(bytes);
            return template;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException)
        {
            throw new KbdTemplateException(
                $"Invalid format-2 keyboard template manifest for {archName}.");
        }
    }

    private static Stream OpenResource(string name) =>
        typeof(KbdTemplate).Assembly.GetManifestResourceStream(name)
            ?? throw new KbdTemplateException($"Embedded keyboard template resource '{name}' is missing.");

    private static string ArchName(KbdArch arch) => arch switch
    {
        KbdArch.X64 => "x64",
        KbdArch.Wow64 => "wow64",
        _ => throw new ArgumentOutOfRangeException(nameof(arch)),
    };

    private static KbdTemplateKey[] ReadKeys(JsonElement list)
    {
        if (list.GetArrayLength() != KeyCount)
            throw new KbdTemplateException("The keyboard template manifest must describe 51 keys.");
        var keys = new KbdTemplateKey[KeyCount];
        var index = 0;
        foreach (var item in list.EnumerateArray())
        {
            var scan = item.GetProperty("scan").GetByte();
            var usage = item.GetProperty("usage").GetByte();
            var vk = item.GetProperty("vk").GetByte();
            var row = item.GetProperty("row").GetInt32();
            // Each entry must sit at its own index, match both fixed tables, carry the usage
            // KeyboardUsages gives for its scan, and have an even row offset.
            if (item.GetProperty("index").GetInt32() != index || scan != Scans[index]
                || vk != UsVirtualKeys[index]
                || !KeyboardUsages.TryGetUsage(scan, false, out var expectedUsage)
                || usage != expectedUsage || (row & 1) != 0)
            {
                throw new KbdTemplateException($"Invalid keyboard template manifest key at index {index}.");
            }
            keys[index] = new KbdTemplateKey(index, scan, usage, vk, row);
            index++;
        }
        return keys;
    }

    private static void CheckPeHeader(ReadOnlySpan<byte> bytes, int checksumOffset)
    {
        if (bytes.Length < 64 || !bytes[..2].SequenceEqual("MZ"u8))
            throw new KbdTemplateException("The keyboard template has no DOS header.");
        var header = BinaryPrimitives.ReadInt32LittleEndian(bytes[PePointerOffset..]);
        // The upper bound keeps the signature and the checksum field, which ends at header + 0x5C,
        // inside the file.
        if (header < 64 || header > bytes.Length - PeChecksumOffset - 4
            || !bytes.Slice(header, 4).SequenceEqual("PE\0\0"u8)
            || checksumOffset != header + PeChecksumOffset)
        {
            throw new KbdTemplateException("The keyboard template has an invalid PE header or checksum offset.");
        }
    }

    private static void CheckRanges(int length, int checksumOffset, int vscToVk, int decimalRow,
        KbdTemplateKey[] keys)
    {
        var ranges = new (int Offset, int Size)[keys.Length + 2];
        ranges[0] = (vscToVk, ScanTableSize);
        ranges[1] = (decimalRow, DecimalRowSize);
        for (var index = 0; index < keys.Length; index++)
            ranges[index + 2] = (keys[index].Row, KeyRowsSize);
        // Sorted by offset, each region must begin at or after the end of the previous one, so
        // equal offsets also fail.
        Array.Sort(ranges, (left, right) => left.Offset.CompareTo(right.Offset));
        // The first region must start after the checksum field, so with checksumOffset 0x158
        // nothing may begin before 0x15C.
        var expected = checksumOffset + 4;
        foreach (var (offset, size) in ranges)
        {
            if (offset < expected || offset > length - size)
                throw new KbdTemplateException("The keyboard template manifest has overlapping or out-of-bounds offsets.");
            expected = offset + size;
        }
    }

    internal void Validate(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != Bytes.Length
            || !Sha256.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), StringComparison.Ordinal))
            throw new KbdTemplateException("The keyboard template size or SHA-256 differs from the manifest.");
        foreach (var key in Keys)
        {
            var row = bytes[key.Row..];
            // The four character cells must hold consecutive placeholders starting at 0xE000 + 4 *
            // Index, so key 2 expects 0xE008 to 0xE00B at +2, +4, +12 and +14.
            var codeUnit = 0xE000 + 4 * key.Index;
            // Besides the placeholders, this checks the fixed bytes of the row and that the scan
            // table maps the key's scan to its template vk.
            if (row[0] != key.UsVk || row[1] != 2
                || row[10] != 0xFF || row[11] != 0
                || ReadCell(bytes, VscToVk + 2 * key.Scan) != key.UsVk
                || ReadCell(row, 2) != codeUnit
                || ReadCell(row, 4) != codeUnit + 1
                || ReadCell(row, 12) != codeUnit + 2
                || ReadCell(row, 14) != codeUnit + 3
                || ReadCell(row, 16) != 0xF000
                || ReadCell(row, 18) != 0xF000)
            {
                throw new KbdTemplateException($"Keyboard template cells differ from the manifest at key {key.Index}.");
            }
        }
        // The decimal row must match these six bytes exactly; Build then replaces the cells at +2
        // and +4.
        if (!bytes.Slice(DecimalRow, DecimalRowSize).SequenceEqual(
            new byte[] { 0x6E, 0, 0xCC, 0xE0, 0xCD, 0xE0 }))
        {
            throw new KbdTemplateException("The keyboard template has an invalid numpad decimal row.");
        }
    }

    private static ushort ReadCell(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);
}
