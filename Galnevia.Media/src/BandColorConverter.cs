/*
 * Converts BGRA pictures to 4:2:0 YUV (I420 or NV12), limited-range BT.709, in bands of rows. With
 * no bands every row is converted; with bands only the rows of marked bands are, which leaves the
 * planes' other rows as the previous picture left them. The rows to convert are split into runs
 * that up to Threads workers convert at once, each run a whole number of row pairs, since one
 * chroma row covers two picture rows.
 */
namespace Galnevia.Media;

/// <summary>
/// Writes the YUV planes of an encoder frame from a BGRA picture of the same even size, all of it or only the
/// bands that changed.
/// </summary>
internal sealed unsafe class BandColorConverter : IDisposable
{
    private readonly bool _nv12;
    private bool _disposed;

    /// <param name="nv12">True for one interleaved chroma plane (NV12), false for separate U and V planes (I420).</param>
    /// <param name="threads">The most workers that convert at once.</param>
    public BandColorConverter(int width, int height, bool nv12, int threads)
    {
        VideoFrame.Validate(width, height);
        if ((width & 1) != 0 || (height & 1) != 0)
            throw new ArgumentException("The band converter takes even sizes only.");
        ArgumentOutOfRangeException.ThrowIfLessThan(threads, 1);
        Width = width;
        Height = height;
        Threads = threads;
        _nv12 = nv12;
    }

    public int Width { get; }
    public int Height { get; }
    public int Threads { get; }

    /// <summary>
    /// Converts the rows of the marked <paramref name="bands"/>, or every row when there are none, and returns how
    /// many rows it wrote. For NV12, <paramref name="v"/> is not used.
    /// </summary>
    public int Convert(byte* bgra, int stride, byte* y, int yStride, byte* u, int uStride, byte* v, int vStride,
        ChangedBands? bands)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (bands is not null && bands.Height != Height)
            throw new ArgumentException("The bands are of another height.", nameof(bands));

        // Runs of rows [top, bottom): the whole picture, or each run of marked bands.
        var runs = new List<(int Top, int Bottom)>();
        if (bands is null)
        {
            runs.Add((0, Height));
        }
        else
        {
            for (var band = 0; band < bands.Count; band++)
            {
                if (!bands.IsMarked(band)) continue;
                var top = band * ChangedBands.BandRows;
                var bottom = Math.Min(Height, top + ChangedBands.BandRows);
                if (runs.Count > 0 && runs[^1].Bottom == top)
                    runs[^1] = (runs[^1].Top, bottom);
                else
                    runs.Add((top, bottom));
            }
        }

        var rows = 0;
        foreach (var run in runs) rows += run.Bottom - run.Top;
        if (rows == 0) return 0;

        // Each worker takes an equal share of row pairs.
        var pairs = rows / 2;
        var workers = Math.Min(Threads, pairs);
        var share = (pairs + workers - 1) / workers;
        var work = new List<(int Top, int Bottom)>();
        foreach (var (top, bottom) in runs)
            for (var from = top; from < bottom; from += share * 2)
                work.Add((from, Math.Min(bottom, from + share * 2)));

        var source = (nint)bgra;
        var (yPlane, uPlane, vPlane) = ((nint)y, (nint)u, (nint)v);
        if (workers == 1)
        {
            foreach (var (top, bottom) in work)
                ConvertRows(source, stride, yPlane, yStride, uPlane, uStride, vPlane, vStride, top, bottom);
        }
        else
        {
            Parallel.ForEach(work, new ParallelOptions { MaxDegreeOfParallelism = workers },
                part => ConvertRows(source, stride, yPlane, yStride, uPlane, uStride, vPlane, vStride, part.Top, part.Bottom));
        }
        return rows;
    }

    public void Dispose() => _disposed = true;

    /// <summary>Rows top to bottom, both even, with their chroma rows.</summary>
    private void ConvertRows(nint source, int stride, nint yPlane, int yStride, nint uPlane, int uStride,
        nint vPlane, int vStride, int top, int bottom)
    {
        for (var row = top; row < bottom; row += 2)
        {
            var first = (byte*)source + (long)row * stride;
            var second = first + stride;
            var y0 = (byte*)yPlane + (long)row * yStride;
            var y1 = y0 + yStride;
            var chroma = row / 2;
            var u = (byte*)uPlane + (long)chroma * uStride;
            var v = _nv12 ? null : (byte*)vPlane + (long)chroma * vStride;
            for (var x = 0; x < Width; x += 2)
            {
                // B, G, R of the 2x2 block, left to right, top to bottom.
                int b0 = first[x * 4], g0 = first[x * 4 + 1], r0 = first[x * 4 + 2];
                int b1 = first[x * 4 + 4], g1 = first[x * 4 + 5], r1 = first[x * 4 + 6];
                int b2 = second[x * 4], g2 = second[x * 4 + 1], r2 = second[x * 4 + 2];
                int b3 = second[x * 4 + 4], g3 = second[x * 4 + 5], r3 = second[x * 4 + 6];
                y0[x] = Luma(r0, g0, b0);
                y0[x + 1] = Luma(r1, g1, b1);
                y1[x] = Luma(r2, g2, b2);
                y1[x + 1] = Luma(r3, g3, b3);
                // Chroma from the block's average colour.
                var r = (r0 + r1 + r2 + r3 + 2) >> 2;
                var g = (g0 + g1 + g2 + g3 + 2) >> 2;
                var b = (b0 + b1 + b2 + b3 + 2) >> 2;
                var cb = (byte)(((-26 * r - 87 * g + 113 * b + 128) >> 8) + 128);
                var cr = (byte)(((112 * r - 102 * g - 10 * b + 128) >> 8) + 128);
                if (_nv12)
                {
                    u[x] = cb;
                    u[x + 1] = cr;
                }
                else
                {
                    u[x / 2] = cb;
                    v[x / 2] = cr;
                }
            }
        }
    }

    /// <summary>BT.709 luma in limited range, 16 for black and 235 for white.</summary>
    private static byte Luma(int r, int g, int b) => (byte)(((47 * r + 157 * g + 16 * b + 128) >> 8) + 16);
}
