using System.Runtime.InteropServices;

namespace Galnevia.Media.Camera;

/// <summary>Typed references to words inside the section's bytes.</summary>
internal static class SectionAccess
{
    /// <summary>The <c>uint64</c> at <paramref name="offset"/>.</summary>
    public static ref ulong U64(Span<byte> section, int offset) =>
        ref MemoryMarshal.Cast<byte, ulong>(section.Slice(offset, 8))[0];

    /// <summary>The <c>uint32</c> at <paramref name="offset"/>.</summary>
    public static ref uint U32(Span<byte> section, int offset) =>
        ref MemoryMarshal.Cast<byte, uint>(section.Slice(offset, 4))[0];

    /// <summary>The <c>uint16</c> at <paramref name="offset"/>, read volatile.</summary>
    public static ushort ReadU16(ReadOnlySpan<byte> section, int offset) =>
        Volatile.Read(in MemoryMarshal.Cast<byte, ushort>(section.Slice(offset, 2))[0]);

    /// <summary>The <c>uint32</c> at <paramref name="offset"/>, read volatile.</summary>
    public static uint ReadU32(ReadOnlySpan<byte> section, int offset) =>
        Volatile.Read(in MemoryMarshal.Cast<byte, uint>(section.Slice(offset, 4))[0]);

    /// <summary>The <c>uint64</c> at <paramref name="offset"/>, read volatile.</summary>
    public static ulong ReadU64(ReadOnlySpan<byte> section, int offset) =>
        Volatile.Read(in MemoryMarshal.Cast<byte, ulong>(section.Slice(offset, 8))[0]);
}

/// <summary>One read's outcome and its reason.</summary>
public readonly record struct CameraReadResult(
    CameraReadOutcome Outcome,
    CameraBlackReason Reason,
    int Slot);
