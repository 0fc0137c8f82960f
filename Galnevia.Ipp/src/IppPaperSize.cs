/*
 * A sheet of paper in hundredths of a millimetre, with the name it was offered under. Two sizes
 * are the same sheet when their sides match once both are turned to portrait; the name does not
 * count. IsValid holds a size between 10 mm and 2 m on each side.
 */
namespace Galnevia.Ipp;

/// <summary>A paper size as the IPP receiver lists and reads it.</summary>
/// <param name="WidthHundredthsMm">The width, in hundredths of a millimetre.</param>
/// <param name="HeightHundredthsMm">The height, in hundredths of a millimetre.</param>
/// <param name="Name">The name the size was offered under, or null.</param>
public readonly record struct IppPaperSize(int WidthHundredthsMm, int HeightHundredthsMm, string? Name = null)
{
    /// <summary>The shortest side a sheet may have: 10 mm.</summary>
    internal const int MinSide = 1_000;

    /// <summary>The longest side a sheet may have: 2 m.</summary>
    internal const int MaxSide = 200_000;

    /// <summary>Whether both sides lie between 10 mm and 2 m, ends included.</summary>
    public bool IsValid =>
        WidthHundredthsMm is >= MinSide and <= MaxSide && HeightHundredthsMm is >= MinSide and <= MaxSide;

    /// <summary>The same sheet in portrait, the short side as the width, with the same name.</summary>
    public IppPaperSize Normalized => new(
        Math.Min(WidthHundredthsMm, HeightHundredthsMm),
        Math.Max(WidthHundredthsMm, HeightHundredthsMm),
        Name);

    /// <summary>Whether <paramref name="other"/> is the same sheet in either orientation, whatever its name.</summary>
    public bool SameSheet(IppPaperSize other)
    {
        var mine = Normalized;
        var theirs = other.Normalized;
        return mine.WidthHundredthsMm == theirs.WidthHundredthsMm
            && mine.HeightHundredthsMm == theirs.HeightHundredthsMm;
    }
}
