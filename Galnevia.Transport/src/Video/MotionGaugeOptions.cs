/*
 * Holds default tunables for a switch rule with a measurement window, separate enter and leave
 * delays, and two share and cap pairs. Callers override single values through init setters or
 * with-expressions.
 */
namespace Galnevia.Transport.Video;

/// <summary>Switch-rule tunables.</summary>
public sealed record MotionGaugeOptions
{
    /// <summary>The rule's measurement window.</summary>
    public TimeSpan Window { get; init; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan EnterAfter { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Defaults to half a second longer than EnterAfter.
    /// </summary>
    public TimeSpan LeaveAfter { get; init; } = TimeSpan.FromMilliseconds(1500);

    public double Share { get; init; } = 0.8;

    public double Cap { get; init; } = 45;

    public double PlayShare { get; init; } = 0.4;

    public double PlayCap { get; init; } = 20;

    /// <summary>Options whose enter delay is ten years, so they practically
    /// never enter.</summary>
    public static MotionGaugeOptions Never { get; } = new() { EnterAfter = TimeSpan.FromDays(3650) };
}
