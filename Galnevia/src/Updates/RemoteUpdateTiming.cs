/*
 * Carries three durations for a remote update, each replaceable with init: a 2 s poll, a 4-minute
 * start limit and a 3-minute back limit.
 */
namespace Galnevia.Client.Updates;

/// <summary>The timings of a remote update.</summary>
internal sealed record RemoteUpdateTiming
{
    public TimeSpan Poll { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan StartLimit { get; init; } = TimeSpan.FromMinutes(4);

    public TimeSpan BackLimit { get; init; } = TimeSpan.FromMinutes(3);
}
