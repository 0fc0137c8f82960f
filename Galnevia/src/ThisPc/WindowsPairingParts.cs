/*
 * Bundles what a Windows PC needs to take a pair: the pipe, a way to read the current account, the
 * record of pairs already told, a clock and the two intervals. ForThisUser passes Current as a
 * delegate rather than calling it, so the account is read each time it is asked for.
 */
using System.Runtime.Versioning;

namespace Galnevia.Client.ThisPc;

/// <summary>The parts a Windows PC takes a pair with.</summary>
internal sealed class WindowsPairingParts
{
    /// <summary>
    /// Required, so an object initializer that leaves out Pipe or Account does not compile.
    /// </summary>
    public required IPairPipe Pipe { get; init; }

    public required Func<WindowsAccountOfThisProcess?> Account { get; init; }

    /// <summary>Which pairs the user was already told about.</summary>
    public IToldPairs Told { get; init; }

    public System.TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>A day, the older one pair goes before being asked again.</summary>
    public TimeSpan Every { get; init; } = TimeSpan.FromDays(1);

    /// <summary>
    /// Ten minutes before one that was refused is asked again while this PC stays up: a pair
    /// meant for this PC's account and refused once would otherwise be refused on every poll
    /// for as long as it stays that.
    /// </summary>
    public TimeSpan RetryAfter { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Windows-only because it hands out WindowsAccountOfThisProcess.Current, which reads a Windows
    /// token.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static WindowsPairingParts ForThisUser() =>
        new() { Pipe = new PairPipeClient(), Account = WindowsAccountOfThisProcess.Current };
}
