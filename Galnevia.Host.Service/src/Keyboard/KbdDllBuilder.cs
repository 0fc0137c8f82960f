/*
 * Builds a layout file by copying a template that has already been checked, then writing into it.
 * Each key gets its characters from the layout table, its virtual key from KbdVirtualKeys, and
 * control outputs derived from that key, and the numpad decimal cells are written too. The PE
 * checksum is recomputed last, because every earlier write changes the sum it covers.
 */
using System.Buffers.Binary;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Service.Keyboard;

public static class KbdDllBuilder
{
    internal const ushort WchNone = 0xF000;

    public static byte[] Build(
        KbdTemplate template,
        KeyboardLayoutTable table,
        char numpadDecimal)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(table);
        if (numpadDecimal is not (',' or '.'))
            throw new ArgumentException("The numpad decimal must be a period or a comma.", nameof(numpadDecimal));

        // The copy is checked with Validate before any write, so edits only ever start from bytes
        // that match the manifest hash and placeholder cells.
        var bytes = template.Bytes.ToArray();
        template.Validate(bytes);
        var assignment = KbdVirtualKeys.Assign(table, template.Keys);
        var layoutKey = default(Galnevia.Protocol.Session.KeyboardLayoutKey);
        foreach (var key in template.Keys)
        {
            table.TryGet(key.Usage, out layoutKey);
            // Row cells are 16-bit little-endian: offsets +2, +4, +12 and +14 take characters, +6
            // and +8 take control outputs, and byte 0 takes the virtual key.
            WriteCell(bytes, key.Row + 2, Character(layoutKey.Base));
            WriteCell(bytes, key.Row + 4, Character(layoutKey.Shift));
            WriteCell(bytes, key.Row + 12, Character(layoutKey.Caps));
            WriteCell(bytes, key.Row + 14, Character(layoutKey.ShiftCaps));
            var vk = assignment[key.Index];
            bytes[key.Row] = vk;
            // The scan table has one 16-bit entry per scan code, so scan 0x1E is written at
            // VscToVk + 0x3C.
            WriteCell(bytes, template.VscToVk + 2 * key.Scan, vk);
            var (control, controlShift) = ControlCharacters(vk);
            WriteCell(bytes, key.Row + 6, control);
            WriteCell(bytes, key.Row + 8, controlShift);
        }

        WriteCell(bytes, template.DecimalRow + 2, numpadDecimal);
        WriteCell(bytes, template.DecimalRow + 4, numpadDecimal);
        BinaryPrimitives.WriteUInt32LittleEndian(
            bytes.AsSpan(template.ChecksumOffset), Checksum(bytes, template.ChecksumOffset));
        return bytes;
    }

    public static uint Checksum(ReadOnlySpan<byte> file, int checksumOffset)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(checksumOffset);
        // The four checksum bytes must lie wholly inside the file.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(checksumOffset, file.Length - 4);
        uint sum = 0;
        int omittedEnd = checksumOffset + 4;
        int i = 0;
        for (; i + 1 < file.Length; i += 2)
        {
            // Bytes inside the checksum field count as zero, and pairs are added as little-endian
            // words, so 0x34 followed by 0x12 adds 0x1234.
            int low = i < checksumOffset || i >= omittedEnd ? file[i] : 0;
            int high = i + 1 < checksumOffset || i + 1 >= omittedEnd ? file[i + 1] : 0;
            sum += (uint)(low | high << 8);
            // The carry is folded back after each word, so a running sum of 0x10005 becomes
            // 0x0006.
            sum = (sum & 0xFFFF) + (sum >> 16);
        }

        // An odd trailing byte is added as a low byte, except when it falls inside the checksum
        // field.
        if (i < file.Length && i >= omittedEnd)
            sum += file[i];
        return ((sum & 0xFFFF) + (sum >> 16) + (uint)file.Length);
    }

    private static ushort Character(ushort output) =>
        output is (>= WchNone and <= 0xF002) or 0 or 1 ? WchNone : output;

    private static (ushort Control, ushort Shift) ControlCharacters(byte vk) => vk switch
    {
        >= (byte)'A' and <= (byte)'Z' => ((ushort)(vk - 64), WchNone),
        0xBD => (WchNone, 0x1F),
        0xDB => (0x1B, WchNone),
        0xDD => (0x1D, WchNone),
        0xDC or 0xE2 => (0x1C, WchNone),
        0x32 => (WchNone, 0),
        0x36 => (WchNone, 30),
        0x20 => (0x20, WchNone),
        _ => (WchNone, WchNone),
    };

    private static void WriteCell(Span<byte> bytes, int offset, ushort value) =>
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[offset..], value);
}
