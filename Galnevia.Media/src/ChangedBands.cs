/*
 * Records which bands of rows of a picture buffer changed against that same buffer's previous
 * contents. The producer marks the rows it wrote; the encoder converts the marked bands and
 * clears them. Clears counts every clear, so a consumer that remembered the count can tell whether
 * somebody else cleared the bands in between. Marks and clears share one lock.
 */
namespace Galnevia.Media;

/// <summary>
/// The bands of rows that changed in a picture buffer since the bands were last cleared, in bands of
/// <see cref="BandRows"/> rows.
/// </summary>
public sealed class ChangedBands
{
    /// <summary>Rows in one band: a macroblock row, and even, so a band holds whole 4:2:0 chroma rows.</summary>
    public const int BandRows = 16;

    private readonly object _gate = new();
    private readonly bool[] _marked;
    private long _clears;

    public ChangedBands(int height)
    {
        VideoFrame.Validate(1, height);
        Height = height;
        _marked = new bool[(height + BandRows - 1) / BandRows];
    }

    /// <summary>Rows of the picture the bands describe.</summary>
    public int Height { get; }

    /// <summary>Bands in the picture; the last may hold fewer than <see cref="BandRows"/> rows.</summary>
    public int Count => _marked.Length;

    /// <summary>How many times the bands were cleared.</summary>
    public long Clears
    {
        get
        {
            lock (_gate) return _clears;
        }
    }

    /// <summary>Marks every band that holds a row from <paramref name="top"/> up to, not including, <paramref name="bottom"/>.</summary>
    public void Mark(int top, int bottom)
    {
        if (top < 0 || bottom > Height || top > bottom)
            throw new ArgumentOutOfRangeException(nameof(top), $"Rows {top}..{bottom} are not within 0..{Height}.");
        if (top == bottom)
            return;
        lock (_gate)
            _marked.AsSpan(top / BandRows, (bottom - 1) / BandRows - top / BandRows + 1).Fill(true);
    }

    /// <summary>Whether band <paramref name="band"/> changed since the last clear.</summary>
    public bool IsMarked(int band)
    {
        lock (_gate) return _marked[band];
    }

    /// <summary>Forgets every mark and counts the clear.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            Array.Clear(_marked);
            _clears++;
        }
    }
}
