/*
 * Records the host's time zone id and its current UTC offset as a small JSON entry for a
 * session-log archive. OfThisPc reads both from one TimeProvider at a single instant, and ToJson
 * writes them. Parse reads them back and turns malformed or out-of-range entries into null instead
 * of throwing.
 */
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Reports;

/// <summary>
/// The IANA zone name of the machine the media ran on, and its UTC offset at export, carried inside the session-log download as
/// <c>about.json</c>. An offset binds to an instant and a zone only tells you what applied at that instant *now*, so a log reader
/// could not render a zone at the moment saved without this. Deliberately *not* in the statistics report: that one keys day buckets
/// and the wall-clock hour of day by the log's referee-
/// clock offsets and stays in UTC for one comparable bucketing across every pc (see <c>StatisticsAggregationPolicy</c>), so carrying
/// local-time offsets there is the most basic conflation. Here the consumer is fully downstream of presentation and the full
/// timestamps ship too, so the zone changes only what a person sees beside the event, not the chronology the offsets encode.
/// </summary>
public sealed record LogArchiveAbout(string TimeZone, int UtcOffsetMinutes)
{
    public const string EntryName = "about.json";

    /// The zone and offset as this machine observes them at <paramref name="clock"/>'s instant, defaulting to the host clock. A
    /// <see cref="TimeProvider"/> rather than an instant a caller read earlier: an offset is only true near the instant it was taken, and a
    /// connection can outlive a DST transition, so one taken once at connect would silently outlive its own transition.
    public static LogArchiveAbout OfThisPc(TimeProvider? clock = null)
    {
        // The zone and the instant come from the same provider, so a substitute clock supplies its
        // own zone and time together.
        var provider = clock ?? TimeProvider.System;
        var zone = provider.LocalTimeZone;
        var now = provider.GetUtcNow();
        // The offset is taken for the current instant, so daylight saving in effect now is
        // included. The int cast truncates toward zero, so a 5.5-hour offset becomes 330.
        return new LogArchiveAbout(zone.Id, (int)zone.GetUtcOffset(now).TotalMinutes);
    }

    /// <summary>
    /// Writes with the same ReportJson.Options that Parse reads with.
    /// </summary>
    public byte[] ToJson() => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this, ReportJson.Options);

    /// Null if the entry is not this shape — an older export that predates it, which reads as "no zone", not as an error.
    public static LogArchiveAbout? Parse(ReadOnlySpan<byte> json)
    {
        try
        {
            var about = System.Text.Json.JsonSerializer.Deserialize<LogArchiveAbout>(json, ReportJson.Options);
            // 840 minutes is 14 hours. An offset beyond ±840 is treated as not this shape and
            // gives null, as does a JSON null.
            return about is null || Math.Abs(about.UtcOffsetMinutes) > 840 ? null : about;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
