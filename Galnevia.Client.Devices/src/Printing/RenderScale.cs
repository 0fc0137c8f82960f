/*
 * Keeps an estimate of the scale at which a renderer turns view units into picture pixels. The
 * shared instance starts from the primary monitor's effective DPI divided by 96. Each returned
 * picture goes to Learn, together with the view size and the estimate it was rendered at. Learn
 * turns the picture into a reading and swaps it in atomically, but only while that asked estimate
 * is still current, so concurrent pictures cannot replace a newer estimate on the strength of an
 * older one.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// The scale a renderer renders at, as far as it is known: at first a guess, the effective DPI of the
/// primary monitor, and after that what the pictures that come back show.
/// </summary>
/// <remarks>
/// Each picture that comes back is a reading of the scale. A reading replaces the estimate when the
/// picture does not fit the estimate, or when the reading is more certain than the estimate.
/// </remarks>
internal sealed partial class RenderScale
{
    /// <summary>The DPI at which one device-independent pixel is one pixel.</summary>
    private const double DipsPerInch = 96.0;

    /// <summary>Room for rounding in floating-point comparisons.</summary>
    private const double Slack = 1e-6;

    /// <summary>MONITOR_DEFAULTTOPRIMARY.</summary>
    private const int MonitorDefaultToPrimary = 1;

    /// <summary>MDT_EFFECTIVE_DPI: the DPI the monitor is scaled to.</summary>
    private const int EffectiveDpi = 0;

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern nint MonitorFromPoint(long point, int flags);

    [LibraryImport("shcore.dll")]
    private static partial int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    /// <summary>-4, <c>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2</c> cast back to a handle.</summary>
    private static readonly nint PerMonitorAwareV2 = -4;

    /// <summary>The current estimate, replaced as a whole.</summary>
    private Estimate _current;

    /// <summary>Starts from <paramref name="guess"/>, with no uncertainty claimed.</summary>
    public RenderScale(double guess)
    {
        // NaN, infinities, zero and negatives are refused, since Units divides pixel counts by the
        // value.
        if (!double.IsFinite(guess) || guess <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(guess), "A scale is a positive number.");
        }

        // With an uncertainty of 0 no reading counts as more certain, so the guess is replaced
        // only by a picture that does not fit it.
        _current = new Estimate(guess, 0);
    }

    /// <summary>The scale of the view: the guess, or what the pictures since have said.</summary>
    public Estimate Current => Volatile.Read(ref _current);

    /// <summary>The estimate for the whole process, starting from the scale of the primary monitor.</summary>
    public static RenderScale Process { get; } = new(AskWindows());

    /// <summary>Corrects the view to what <paramref name="picture"/> shows at <paramref name="asked"/>.</summary>
    /// <remarks>
    /// The reading is taken along the longer side of <paramref name="units"/>. Pictures can arrive
    /// concurrently: the estimate is replaced only while it is still <paramref name="asked"/>, the one
    /// the picture was rendered at.
    /// </remarks>
    public void Learn(Estimate asked, Size units, Size picture)
    {
        ArgumentNullException.ThrowIfNull(asked);

        // The longer side gives the smallest uncertainty, 1/longer, and a square view uses its
        // width. For units 800x600 and a picture 1200x900, longer is 800 and pictured is 1200, so
        // the reading is 1.5 give or take 0.00125.
        var longer = units.Width < units.Height ? units.Height : units.Width;
        var pictured = units.Width < units.Height ? picture.Height : picture.Width;

        var reading = new Estimate(
            pictured / (double)longer,
            1 / (double)longer);

        // From a guess of 1 with uncertainty 0, a 1200-pixel side is 400 off 800, so that reading
        // replaces the guess. A later 400x300 view pictured at 600x450 fits 1.5, and its
        // uncertainty of 0.0025 is not below 0.00125, so it is kept out.
        if (!asked.Fits(units, picture) || asked.Uncertainty > 0 && reading.Uncertainty < asked.Uncertainty)
        {
            // The comparison is by reference, not record equality: once another picture has
            // replaced asked, even with equal values, this reading is dropped.
            Interlocked.CompareExchange(ref _current, reading, asked);
        }
    }

    /// <summary>The effective scale of the primary monitor, or 1 when Windows cannot say.</summary>
    private static double AskWindows()
    {
        try
        {
            // The thread is made per-monitor aware for the question, so that the monitor's real DPI is
            // reported, and is put back to its previous awareness afterwards.
            var previous = SetThreadDpiAwarenessContext(PerMonitorAwareV2);
            try
            {
                // A DPI of 144 gives 1.5, while a failed call or a zero DPI gives 1.
                var monitor = MonitorFromPoint(0, MonitorDefaultToPrimary);
                return GetDpiForMonitor(monitor, EffectiveDpi, out var x, out _) == 0 && x > 0
                    ? x / DipsPerInch
                    : 1;
            }
            finally
            {
                // A result of 0 means the awareness was never changed, so there is nothing to put
                // back.
                if (previous != 0)
                {
                    SetThreadDpiAwarenessContext(previous);
                }
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // When user32 or shcore, or a function in them, cannot be loaded, the scale is 1.
            return 1;
        }
    }

    /// <summary>An estimate of the scale: where one is, and how sure of it.</summary>
    /// <remarks>
    /// A picture of a view <c>units</c> long, rendered at scale <c>k</c>, is about <c>units * k</c>
    /// pixels, give or take a pixel for rounding; one picture therefore tells the scale to within
    /// <c>1/units</c>.
    /// </remarks>
    internal sealed record Estimate(double Value, double Uncertainty)
    {
        /// <summary>The size in units that a picture of <paramref name="pixels"/> pixels stands for at this estimate.</summary>
        public Size UnitsFor(Size pixels) => new(Units(pixels.Width), Units(pixels.Height));

        /// <summary>Whether a picture of size <paramref name="picture"/> is one this estimate could render at units of size <paramref name="units"/>.</summary>
        /// <remarks>Each side may be off by one pixel, plus what the uncertainty allows.</remarks>
        public bool Fits(Size units, Size picture) => Near(units.Width, picture.Width) && Near(units.Height, picture.Height);

        /// <summary>
        /// Slack keeps a quotient such as 799.9999999 from flooring to 799, so 1200 pixels at 1.5
        /// give 800 units, and any picture is at least 1 unit.
        /// </summary>
        private int Units(int pixels) => Math.Max(1, (int)Math.Floor(pixels / Value + Slack));

        /// <summary>
        /// At 1.5 give or take 0.00125, 800 units allow 1 + 1 pixels either side, so pictures of
        /// 1198 to 1202 pixels fit.
        /// </summary>
        private bool Near(int units, int pixels) => Math.Abs(pixels - units * Value) <= 1 + units * Uncertainty + Slack;
    }
}
