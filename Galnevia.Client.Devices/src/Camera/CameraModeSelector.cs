/*
 * Reduces the format, size and rate combinations a camera reports to protocol modes, and chooses
 * which combination to open for a requested mode. Choose filters the entries with IsOfferable,
 * caps each rate with OfferedFps, keeps the best rate per size and orders the sizes. For a
 * request, PickForOpen tries Pick on exactly that size and falls back to PickNearest. Both score
 * every offerable entry as a tuple and keep the lexicographically smallest one, so earlier tuple
 * fields dominate and the entry's Index breaks the last tie.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// Decides which of the combinations a camera answers can be lent, and which one to ask it for.
/// </summary>
/// <remarks>
/// This is the half of the mode logic that needs no Media Foundation, so it can be tested and reasoned about on its own.
/// </remarks>
internal static class CameraModeSelector
{
    /// <summary>
    /// A frame rate above the thirty frames per second the protocol offers is thinned rather than offered whole.
    /// </summary>
    public const int MaxOfferedFps = 30;

    /// <summary>
    /// The lowest frame rate a size is offered at while another size reaches it.
    /// </summary>
    public const int MinUsefulFps = 15;

    /// <summary>
    /// When thinning a frame rate above <see cref="MaxOfferedFps"/> would leave less than this, <see cref="MaxOfferedFps"/> is offered instead.
    /// </summary>
    public const int MinEvenFps = MinUsefulFps + 9;

    /// <summary>
    /// The sizes common cameras have, which come first, in this order, among the modes offered.
    /// </summary>
    private static readonly (int Width, int Height)[] CommonSizes =
        [(640, 480), (1280, 720), (1920, 1080)];

    /// <summary>
    /// The modes to offer when a camera's own cannot be read.
    /// </summary>
    public static IReadOnlyList<CameraMode> StandInModes { get; } =
    [
        new CameraMode(1280, 720, 30),
        new CameraMode(640, 480, 30)
    ];

    /// <summary>
    /// Turns the combinations a camera answers into those it can be lent, which is nearly always fewer, because a camera lists each size once for every capture format it has.
    /// </summary>
    /// <param name="native">The combinations, in the order in which the camera answers them.</param>
    /// <remarks>
    /// Each size is offered once, at the highest frame rate it is offered at. Sizes only available below <see cref="MinUsefulFps"/> are left out when another size reaches it. The common sizes come first, then the rest by descending area and width, at most 32 in all.
    /// </remarks>
    public static IReadOnlyList<CameraMode> Choose(IEnumerable<NativeCameraMode> native)
    {
        ArgumentNullException.ThrowIfNull(native);

        // The highest offered frame rate of the offerable combinations of each size.
        var bestFpsBySize = new Dictionary<(int Width, int Height), int>();
        foreach (var mode in native)
        {
            // Entries with an unusable format, an odd or out-of-range size, or a non-finite or
            // non-positive rate are dropped before they count toward any size.
            if (IsOfferable(mode))
            {
                var size = (mode.Width, mode.Height);
                int fps = OfferedFps(mode.FramesPerSecond);
                // Formats of the same size collapse into one entry. For example, 1920x1080 in MJPG
                // at 30 and in NV12 at 5 leave 1920x1080 at 30.
                bestFpsBySize[size] = bestFpsBySize.TryGetValue(size, out int best) ? Math.Max(best, fps) : fps;
            }
        }

        // A camera whose every size is below the useful frame rate still offers them all, rather than nothing.
        bool anyUseful = bestFpsBySize.Values.Any(fps => fps >= MinUsefulFps);

        var modes = new List<CameraMode>();
        // Traced: with 640x480 at 30, 1920x1080 at 30 and 320x240 at 10, some size reaches 15, so
        // 320x240 is dropped. Then 640x480 (common rank 0) comes before 1920x1080 (rank 2), and
        // sizes outside CommonSizes share rank 3 and are sorted by area, then by width. The casts
        // cannot overflow, because IsOfferable caps each side at 8192 and OfferedFps returns
        // between 1 and 30.
        modes.AddRange(bestFpsBySize
            .Where(entry => !anyUseful || entry.Value >= MinUsefulFps)
            .OrderBy(entry => CommonRank(entry.Key.Width, entry.Key.Height))
            .ThenByDescending(entry => (long)entry.Key.Width * entry.Key.Height)
            .ThenByDescending(entry => entry.Key.Width)
            .Take(32)
            .Select(entry => new CameraMode((ushort)entry.Key.Width, (ushort)entry.Key.Height, (byte)entry.Value)));
        return modes.AsReadOnly();
    }

    /// <summary>
    /// The frame rate offered for a combination the camera answers at a frame rate of its own: see <see cref="MaxOfferedFps"/>.
    /// </summary>
    /// <remarks>
    /// Up to the cap the rate is rounded, and never below 1. Above the cap the smallest divisor that reaches <see cref="MaxOfferedFps"/> or below is taken and the result rounded, so 60 is offered as 30 and 50 as 25; a result below <see cref="MinEvenFps"/> is offered as <see cref="MaxOfferedFps"/> instead.
    /// </remarks>
    public static int OfferedFps(double framesPerSecond)
    {
        // AwayFromZero makes 29.5 round to 30. A rate of 29.97 also gives 30 and is returned
        // unchanged, while a rate below 0.5 rounds to 0 and is offered as 1.
        int rounded = (int)Math.Round(framesPerSecond, MidpointRounding.AwayFromZero);
        if (rounded <= MaxOfferedFps)
            return Math.Max(rounded, 1);

        // The divisor is the smallest whole number that brings the rate to 30 or below.
        // Subtracting 1e-9 keeps a rate within a billionth above a multiple of 30 at that multiple
        // rather than the next one. Traced: 60 gives 2 and 30, and 50 gives 2 and 25. For 45 the
        // divisor is 2 and 22.5 rounds to 23, which is below MinEvenFps (24), so 30 is offered.
        int divisor = (int)Math.Ceiling(framesPerSecond / MaxOfferedFps - 1e-9);
        int offered = (int)Math.Round(framesPerSecond / divisor, MidpointRounding.AwayFromZero);

        // Thinning that leaves too few frames offers the maximum instead.
        return offered < MinEvenFps ? MaxOfferedFps : offered;
    }

    /// <summary>
    /// Picks the combination of exactly the asked size to open for a mode, from the ones the camera answers.
    /// </summary>
    /// <param name="native">The combinations the camera answers.</param>
    /// <param name="mode">The mode that a Client asks for.</param>
    /// <param name="preferred">The capture format to prefer, a preference rather than a requirement.</param>
    /// <returns>The combination to open, or null when no offerable combination has that exact size.</returns>
    /// <remarks>
    /// Prefers, in this order: the preferred format, a frame rate at or above the asked one, the nearest frame rate, the better format by <see cref="CameraPixelFormats.Rank"/>, and then the camera's own order.
    /// </remarks>
    public static NativeCameraMode? Pick(IReadOnlyList<NativeCameraMode> native, CameraMode mode,
        CameraPixelFormat? preferred = null)
    {
        ArgumentNullException.ThrowIfNull(native);

        NativeCameraMode? best = null;
        (int FormatRank, int RateMismatch, int Difference, int Rank, int Order) bestScore = default;

        foreach (var candidate in native)
        {
            // Only the exact width and height count here, so a request for a size the camera lacks
            // answers null.
            if (!IsOfferable(candidate) || candidate.Width != mode.Width || candidate.Height != mode.Height)
                continue;

            // Example: asked for 1280x720 at 30 with no preference, MJPG at 30 (Index 0) scores
            // (1,0,0,8,0) and NV12 at 10 (Index 1) scores (1,1,20,0,1). MJPG wins because it
            // reaches the rate, even though NV12 ranks better as a format. A rate of 29.5 still
            // counts as reaching 30.
            var score = (FormatRank: preferred is CameraPixelFormat format && candidate.Format == format ? 0 : 1,
                // At the asked frame rate or above it, give or take half a frame.
                RateMismatch: candidate.FramesPerSecond >= mode.Fps - 0.5 ? 0 : 1,
                Difference: (int)Math.Round(Math.Abs(candidate.FramesPerSecond - mode.Fps), MidpointRounding.AwayFromZero),
                Rank: CameraPixelFormats.Rank(candidate.Format),
                candidate.Index);
            // The null test makes the first match win outright, because the default all-zero
            // bestScore would otherwise compare as equal to or better than real scores.
            if (best is null || score.CompareTo(bestScore) < 0)
            {
                best = candidate;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>
    /// Picks the combination to open for a mode, falling back to the nearest one of any size.
    /// </summary>
    /// <param name="native">The combinations the camera answers.</param>
    /// <param name="mode">The mode that a Client asks for.</param>
    /// <param name="preferred"><see cref="Pick"/>'s preference, between combinations that can be opened.</param>
    /// <returns>The combination to open, or null when no combination can be opened at all.</returns>
    /// <remarks>
    /// The combination of exactly the asked size is taken when it runs fast enough for the mode or is in the preferred format; otherwise <see cref="PickNearest"/> decides.
    /// </remarks>
    public static NativeCameraMode? PickForOpen(IReadOnlyList<NativeCameraMode> native, CameraMode mode,
        CameraPixelFormat? preferred = null)
    {
        ArgumentNullException.ThrowIfNull(native);

        // An equality test against a null preference is false, so without a preference only
        // usefulness keeps the exact size. For example, asked for 1280x720 at 30 when that size
        // runs only at 5, the entry is below 14.5 and so not useful. PickNearest may then choose
        // another size that reaches 15.
        if (Pick(native, mode, preferred) is { } exact && (IsUseful(exact, mode) || exact.Format == preferred))
        {
            return exact;
        }
        return PickNearest(native, mode, preferred);
    }

    /// <summary>
    /// Picks the combination nearest to a mode, of any size.
    /// </summary>
    /// <param name="native">The combinations the camera answers.</param>
    /// <param name="mode">The mode that a Client asks for.</param>
    /// <param name="preferred">The capture format to prefer, a preference rather than a requirement.</param>
    /// <returns>The combination to open, or null when no combination can be opened at all.</returns>
    /// <remarks>
    /// Prefers, in this order: a combination fast enough for the mode, one of nearly the same aspect ratio, one not smaller than the asked size, the nearest area, the preferred format, a frame rate at or above the asked one, the nearest frame rate, the better format by <see cref="CameraPixelFormats.Rank"/>, and then the camera's own order.
    /// </remarks>
    public static NativeCameraMode? PickNearest(IReadOnlyList<NativeCameraMode> native, CameraMode mode,
        CameraPixelFormat? preferred = null)
    {
        ArgumentNullException.ThrowIfNull(native);

        NativeCameraMode? best = null;
        (int NotUseful, int Shape, int Undershoot, long Area, int FormatRank, int RateMismatch, int Difference, int Rank, int Order) bestScore = default;

        foreach (var candidate in native)
        {
            if (!IsOfferable(candidate))
                continue;

            // How far the aspect ratio is from the asked one, in percent.
            int shape = (int)(Math.Abs((long)candidate.Width * mode.Height - (long)candidate.Height * mode.Width) * 100L
                / (candidate.Height * (long)mode.Width));

            // Shape is the cross-product difference as a truncated percentage. When 1280x720 is
            // asked, 1920x1080 gives 0 and 640x480 gives 153600*100/614400 = 25. Usefulness
            // outranks shape, so a 4:3 size at 30 beats a 16:9 size at 5. Among equal shapes, a
            // size at least as large on both sides comes before area, so 1920x1080 beats 960x540
            // despite the larger area difference.
            var score = (
                NotUseful: IsUseful(candidate, mode) ? 0 : 1,
                // An aspect ratio within two percent of the asked one counts as the same.
                Shape: shape <= 2 ? 0 : shape,
                Undershoot: candidate.Width >= mode.Width && candidate.Height >= mode.Height ? 0 : 1,
                Area: Math.Abs((long)candidate.Width * candidate.Height - (long)mode.Width * mode.Height),
                FormatRank: preferred is CameraPixelFormat format && candidate.Format == format ? 0 : 1,
                RateMismatch: candidate.FramesPerSecond >= mode.Fps - 0.5 ? 0 : 1,
                Difference: (int)Math.Round(Math.Abs(candidate.FramesPerSecond - mode.Fps), MidpointRounding.AwayFromZero),
                Rank: CameraPixelFormats.Rank(candidate.Format),
                candidate.Index);
            // As in Pick, the null test lets the first offerable entry win outright.
            if (best is null || score.CompareTo(bestScore) < 0)
            {
                best = candidate;
                bestScore = score;
            }
        }

        // The result is null only when no entry is offerable, because offerable entries of every
        // size compete.
        return best;
    }

    /// <summary>
    /// Whether frames served at one rate need thinning to reach another.
    /// </summary>
    /// <param name="nativeFps">The rate a mode is served at.</param>
    /// <param name="targetFps">The rate that a Client asked for.</param>
    /// <remarks>
    /// A rate up to ten percent above the target is left alone.
    /// </remarks>
    public static bool NeedsThinning(double nativeFps, int targetFps) => nativeFps > targetFps * 1.1;

    /// <summary>
    /// Whether a combination runs fast enough for a mode: at least the lower of the mode's frame rate and <see cref="MinUsefulFps"/>, give or take half a frame.
    /// </summary>
    private static bool IsUseful(NativeCameraMode candidate, CameraMode mode) =>
        candidate.FramesPerSecond >= Math.Min(MinUsefulFps, (int)mode.Fps) - 0.5;

    /// <summary>
    /// Whether a combination is one the protocol can carry: a usable format, an even size between 16 and 8192 each way, and a finite positive frame rate.
    /// </summary>
    private static bool IsOfferable(NativeCameraMode mode) =>
        CameraPixelFormats.IsUsable(mode.Format)
        && mode.Width is >= 16 and <= 8192
        && mode.Height is >= 16 and <= 8192
        && (mode.Width & 1) == 0 && (mode.Height & 1) == 0
        && double.IsFinite(mode.FramesPerSecond) && mode.FramesPerSecond > 0;

    /// <summary>
    /// A size's rank among the common ones, which keeps the ordering of a camera's modes the same for the same camera from one time to the next even when the camera reports them in a different order.
    /// </summary>
    private static int CommonRank(int width, int height)
    {
        // Array.IndexOf compares value tuples by value, so (1280, 720) gives 1. Every other size
        // gets 3, one past the last common rank, and Choose then sorts those by area.
        int index = Array.IndexOf(CommonSizes, (width, height));
        return index >= 0 ? index : CommonSizes.Length;
    }
}
