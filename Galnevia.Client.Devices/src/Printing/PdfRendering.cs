/*
 * Holds a rendered page as a Bitmap together with the stream it was rendered into, freeing both
 * together, and greys or quarter-turns it in place. A render is described as a completion task
 * plus a cancel action. RenderBreaker counts renders left running across the process so that new
 * ones can be refused once the count reaches a limit.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Storage.Streams;

namespace Galnevia.Client.Devices.Printing;

/// <summary>One page, rendered and held in a stream until printing is finished with it</summary>
/// <remarks>
/// The stream holds the rendering, so it must live as long as the image does and is released
/// with it
/// </remarks>
internal sealed class RenderedPage(Bitmap bitmap, InMemoryRandomAccessStream stream) : IDisposable
{
    /// <summary>The rendered page</summary>
    public Bitmap Bitmap { get; } = bitmap;

    /// <summary>Turns the rendered page a quarter turn, to keep its aspect on the sheet</summary>
    public void TurnQuarter() => Bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);

    /// <summary>Takes the colour out of the rendering</summary>
    public unsafe void MakeGrayscale()
    {
        // Locking as Format32bppRgb gives four bytes per pixel in blue, green, red, unused order,
        // which the loop's byte offsets rely on.
        var pixels = Bitmap.LockBits(new Rectangle(0, 0, Bitmap.Width, Bitmap.Height),
                                     ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
        try
        {
            for(var y = 0; y < pixels.Height; y++)
            {
                // Stride can be wider than four bytes per pixel because of row padding, so each
                // row's start comes from Scan0 rather than from the end of the previous row.
                var row = (byte*)(pixels.Scan0 + y * pixels.Stride);
                for(var x = 0; x < pixels.Width; x++, row += 4)
                {
                    // Rec. 601 luma
                    var luma = (byte)((row[2] * 77 + row[1] * 151 + row[0] * 28) >> 8);
                    // The weights sum to 256, so the shift divides by 256 and the result stays
                    // within a byte; pure red gives 255 * 77 >> 8 = 76, and white stays 255.
                    row[0] = row[1] = row[2] = luma;
                }
            }
        }
        finally
        {
            // Unlocking in finally writes the pixels back and frees the lock even when the loop
            // throws.
            Bitmap.UnlockBits(pixels);
        }
    }

    /// <summary>Frees the rendering, along with the stream holding it</summary>
    public void Dispose()
    {
        Bitmap.Dispose();
        // The null-conditional lets a page built without a stream still be disposed.
        stream?.Dispose();
    }
}

/// <summary>An asynchronous page render, with the one way to abandon it</summary>
/// <param name="Completion">Ends when the render does</param>
/// <param name="Cancel">Stops waiting for the render</param>
internal readonly record struct RenderOperation(Task Completion, Action Cancel);

/// <summary>Counts page renders left running, against every page source</summary>
/// <remarks>
/// All page sources share the process, so the one breaker is shared too
/// </remarks>
internal sealed class RenderBreaker(int limit = RenderBreaker.DefaultLimit)
{
    /// <summary>How many renders may be left running before the breaker opens</summary>
    public const int DefaultLimit = 1;

    /// <summary>
    /// Zero or negative limits are refused at construction; with the default of one, a single stuck
    /// render opens the breaker.
    /// </summary>
    private readonly int _limit = limit <= 0 ? throw new ArgumentOutOfRangeException(nameof(limit)) : limit;
    /// <summary>
    /// Changed only through Interlocked and read through Volatile, so page sources on different
    /// threads share it; each Stick needs a matching Release, and the breaker closes again once
    /// Stuck falls below the limit.
    /// </summary>
    private int _stuck;

    /// <summary>The one breaker every page source shares</summary>
    public static RenderBreaker Process { get; } = new();

    /// <summary>How many abandoned renders are still running</summary>
    public int Stuck => Volatile.Read(ref _stuck);

    /// <summary>Whether so many renders are left running that no more should be started</summary>
    public bool IsOpen => Stuck >= _limit;

    /// <summary>Records a render left running</summary>
    public void Stick() => Interlocked.Increment(ref _stuck);

    /// <summary>Records a render left running having ended</summary>
    public void Release() => Interlocked.Decrement(ref _stuck);
}
