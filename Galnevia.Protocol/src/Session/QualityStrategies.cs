/*
 * Derives per-strategy bitrate limits for a stream from its width, height and frame rate.
 * CeilingKbps does the scaling, rounding and clamping. The start, floor, range and multi-monitor
 * helpers all build on it, mostly by substituting Low's or High's ceiling for the chosen strategy.
 */
namespace Galnevia.Protocol.Session;

/// <summary>
/// Bitrate ceilings per quality strategy, scaled from each strategy's reference bitrate at
/// 1920 × 1080 and 60 fps: linearly with the pixel count and with the square root of the
/// frame rate.
/// </summary>
public static class QualityStrategies
{
    /// <summary>Reference resolution: 1920 × 1080.</summary>
    public const int ReferencePixels = 1920 * 1080;

    /// <summary>Reference frame rate.</summary>
    public const int ReferenceFps = 60;

    /// <summary>The lowest ceiling any strategy derives.</summary>
    public const int MinCeilingKbps = 500;

    /// <summary>The highest ceiling any strategy derives.</summary>
    public const int MaxCeilingKbps = 500000;

    /// <summary>The strategy's reference-point bitrate: Low 7 Mbps, Auto 12 Mbps,
    /// High 20 Mbps (at 1920 × 1080 and 60 fps).</summary>
    public static int ReferenceKbps(QualityStrategy strategy) => strategy switch
    {
        QualityStrategy.Low => 7000,
        QualityStrategy.Auto => 12000,
        QualityStrategy.High => 20000,
        _ => throw new ArgumentOutOfRangeException(nameof(strategy), strategy, "Unknown quality strategy."),
    };

    /// <summary>The strategy's ceiling for a stream, in kbps, rounded to 100 kbps and
    /// clamped between <see cref="MinCeilingKbps"/> and <see cref="MaxCeilingKbps"/>.</summary>
    public static int CeilingKbps(QualityStrategy strategy, int width, int height, int fps)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(fps, 1);

        // The product is taken in double, so large sizes cannot overflow int. For example, Auto at
        // 1280 × 720 and 30 fps gives 12000 × 0.4444 × 0.7071 ≈ 3771.2.
        var raw = ReferenceKbps(strategy) * ((double)width * height / ReferencePixels) * Math.Sqrt(fps / (double)ReferenceFps);
        // Rounding happens in units of 100, halves away from zero, before clamping. The 3771.2
        // above becomes 37.712, then 38, then 3800 kbps.
        return (int)(Math.Clamp(Math.Round(raw / 100.0, MidpointRounding.AwayFromZero) * 100.0, MinCeilingKbps, MaxCeilingKbps));
    }

    /// <summary>A connection's starting rate: a Low connection starts at High's ceiling;
    /// every other strategy starts at its own.</summary>
    public static int StartKbps(QualityStrategy strategy, int width, int height, int fps)
        => CeilingKbps(strategy is QualityStrategy.Low ? QualityStrategy.High : strategy, width, height, fps);

    /// <summary>Whether a connection may hold below its ceiling: every strategy but High.</summary>
    public static bool MayShrink(QualityStrategy strategy) => strategy is not QualityStrategy.High;

    /// <summary>Whether an override <i>moves</i> ceilings rather than clamping them: Low and
    /// Auto.</summary>
    public static bool Moves(QualityStrategy strategy) => strategy is QualityStrategy.Low or QualityStrategy.Auto;

    /// <summary>The greatest ceiling over a monitor layout, each monitor at the given fps capped
    /// by its refresh rate (a non-positive fps uses <see cref="ReferenceFps"/>); never below
    /// <see cref="MinCeilingKbps"/>.</summary>
    public static int CompatibleKbps(QualityStrategy strategy, MonitorLayout layout, int fps)
    {
        ArgumentNullException.ThrowIfNull(layout);

        var rate = fps <= 0 ? ReferenceFps : fps;
        // Starting at the minimum means an empty layout returns MinCeilingKbps.
        var compatible = MinCeilingKbps;
        foreach (var monitor in layout.Monitors)
        {
            // A monitor reporting a non-positive refresh rate keeps the requested rate. Otherwise
            // its refresh rate caps the rate.
            compatible = Math.Max(compatible, CeilingKbps(strategy, monitor.Width, monitor.Height, monitor.RefreshHz > 0 ? Math.Min(rate, monitor.RefreshHz) : rate));
        }
        return compatible;
    }

    /// <summary>A quarter of Low's ceiling, rounded to 100 kbps and never below
    /// <see cref="MinCeilingKbps"/>.</summary>
    public static int FloorKbps(int width, int height, int fps)
        => Math.Max(MinCeilingKbps, (int)(Math.Round(CeilingKbps(QualityStrategy.Low, width, height, fps) * 0.25 / 100.0, MidpointRounding.AwayFromZero) * 100.0));

    /// <summary>The ramp's bounds: Low and Auto range from Low's ceiling to High's; every other
    /// strategy is fixed at its own ceiling.</summary>
    public static (int Floor, int Ceiling) Range(QualityStrategy strategy, int width, int height, int fps)
        => strategy is QualityStrategy.Low or QualityStrategy.Auto
            ? (CeilingKbps(QualityStrategy.Low, width, height, fps), CeilingKbps(QualityStrategy.High, width, height, fps))
            : (CeilingKbps(strategy, width, height, fps), CeilingKbps(strategy, width, height, fps));
}
