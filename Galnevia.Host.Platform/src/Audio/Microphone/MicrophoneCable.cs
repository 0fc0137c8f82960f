/*
 * Holds one virtual audio cable: its kind, the playback feed, the capture microphone and optional
 * extra feeds. It derives the product name, endpoint ownership (only for the driver kind), the
 * full feed list with Feed always first, and the label used in findings. Equality is replaced so
 * that two cables holding OtherFeeds lists with the same elements in the same order compare equal,
 * and a null list counts as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galnevia.Host.Platform.Audio.Microphone;

/// <summary>
/// A virtual audio cable: the playback endpoint Galnevia feeds hosted speech into
/// and the capture endpoint a device listens on to hear it.
/// </summary>
/// <param name="Kind">Which product this cable belongs to.</param>
/// <param name="Feed">The playback endpoint Galnevia writes hosted speech to.</param>
/// <param name="Microphone">The capture endpoint a device monitors to hear the feed.</param>
/// <param name="OtherFeeds">Every other endpoint Galnevia writes hosted speech to.</param>
public sealed record MicrophoneCable(
    MicrophoneCableKind Kind,
    AudioEndpointInfo Feed,
    AudioEndpointInfo Microphone,
    IReadOnlyList<AudioEndpointInfo>? OtherFeeds = null)
{
    /// <summary>The product name for this cable's <see cref="Kind"/>.</summary>
    public string ProductName => MicrophoneCableKinds.ProductName(Kind);

    /// <summary>
    /// Whether Galnevia created these endpoints itself and therefore owns them.
    /// Only true for <see cref="MicrophoneCableKind.GalneviaDriver"/>.
    /// </summary>
    public bool OwnsEndpoints => Kind == MicrophoneCableKind.GalneviaDriver;

    /// <summary>
    /// <see cref="Feed"/> together with any <see cref="OtherFeeds"/> - every endpoint
    /// Galnevia actually writes hosted speech to.
    /// </summary>
    public IReadOnlyList<AudioEndpointInfo> Feeds =>
        OtherFeeds is { Count: > 0 } others
            ? [Feed, .. others]
            : [Feed];

    /// <summary>How this cable is named in findings and headings.</summary>
    internal string Subject => OwnsEndpoints ? "the audio driver" : ProductName;

    /// <summary>Compares the endpoints, including <see cref="OtherFeeds"/> element by element.</summary>
    public bool Equals(MicrophoneCable? other) =>
        other is not null
        && Kind == other.Kind
        && Feed == other.Feed
        && Microphone == other.Microphone
        && (OtherFeeds ?? Array.Empty<AudioEndpointInfo>())
            .SequenceEqual(other.OtherFeeds ?? Array.Empty<AudioEndpointInfo>());

    /// <summary>
    /// Hashes only the count of OtherFeeds, which Equals allows, since element-equal lists have
    /// equal counts. A null list and an empty list both hash as 0, just as Equals treats them as
    /// equal.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Kind, Feed, Microphone, OtherFeeds?.Count ?? 0);
}
