/*
 * Holds test-tone check settings as init-only properties with defaults, so a caller changes any of
 * them through an initializer or a with-expression. Being a sealed record, two option sets compare
 * equal when every property matches.
 */
namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// Settings for playing a test tone and listening for it.
/// </summary>
public sealed record ToneCheckOptions
{
    public double FrequencyHz { get; init; } = 1000;

    public double LevelDbfs { get; init; } = -70;

    public TimeSpan ToneDuration { get; init; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan Settle { get; init; } = TimeSpan.FromMilliseconds(50);

    public TimeSpan Window { get; init; } = TimeSpan.FromMilliseconds(150);

    public TimeSpan Patience { get; init; } = TimeSpan.FromMilliseconds(400);

    public double MinLevelDbfs { get; init; } = -90;

    public double FrequencyToleranceHz { get; init; } = 2;

    public double MinToneFraction { get; init; } = 0.5;

    public double ToneRiseDb { get; init; } = 10;

    public TimeSpan Latency { get; init; } = TimeSpan.FromMilliseconds(200);

    public double BandHz { get; init; } = 50;
}
