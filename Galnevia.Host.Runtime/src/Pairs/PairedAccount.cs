using Galnevia.Host.Core;
using System;
using System.Collections.Generic;

namespace Galnevia.Host.Runtime.Pairs;

/// <summary>One paired account (<see cref="WindowsAccount"/>) under a registration's
/// key, when it was first given and when it was last renewed.</summary>
public sealed record WindowsPair(string AccountKey, WindowsAccount Account, DateTimeOffset Given, DateTimeOffset Renewed)
{
    /// <summary>The day this word ends: the last renewal plus <c>PairRules.Lasts</c>.</summary>
    public DateTimeOffset ExpiresOn => Renewed + PairRules.Lasts;

    /// <summary>Whether the word still stands at <paramref name="now"/>,
    /// exclusive at the horizon.</summary>
    public bool StandsAt(DateTimeOffset now) => now < ExpiresOn;
}

/// <summary>What the host knows about its pairs, and whether the record could be
/// read at all.</summary>
public sealed record PairSnapshot(IReadOnlyList<WindowsPair> Pairs, bool Broken);
