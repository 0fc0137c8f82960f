/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for the fixed-length WCHAR arrays
 * inside Win32 structures (device names, paths, session user names). Each is an inline array of its
 * declared length; the address of one is the address of its first character, and ToString reads
 * it up to the first null character.
 */
using System.Runtime.CompilerServices;

namespace Windows.Win32;

/// <summary>WCHAR[18].</summary>
[InlineArray(18)]
public struct CharArray18
{
    private char _element0;

    public override string ToString() => InlineChars.Read(this);
}

/// <summary>WCHAR[21].</summary>
[InlineArray(21)]
public struct CharArray21
{
    private char _element0;

    public override string ToString() => InlineChars.Read(this);
}

/// <summary>WCHAR[32].</summary>
[InlineArray(32)]
public struct CharArray32
{
    private char _element0;

    public override string ToString() => InlineChars.Read(this);
}

/// <summary>WCHAR[33].</summary>
[InlineArray(33)]
public struct CharArray33
{
    private char _element0;

    public override string ToString() => InlineChars.Read(this);
}

/// <summary>WCHAR[64].</summary>
[InlineArray(64)]
public struct CharArray64
{
    private char _element0;

    public override string ToString() => InlineChars.Read(this);
}

/// <summary>WCHAR[128].</summary>
[InlineArray(128)]
public struct CharArray128
{
    private char _element0;

    public override string ToString() => InlineChars.Read(this);
}

internal static class InlineChars
{
    /// <summary>The characters before the first null, or all of them when there is none.</summary>
    public static string Read(ReadOnlySpan<char> chars)
    {
        int end = chars.IndexOf('\0');
        return new string(end < 0 ? chars : chars[..end]);
    }
}
