/*
 * Builds one culture-invariant log line for a stalled stream. Name gives the short tag for a
 * StallPlace, and Say gives the plain-words reason. Of joins several parts into one sentence: the
 * kind of turn and its seconds, the counters in turn.Last, the decoder text and the latest link
 * report. Any StallPlace not listed falls to the keyframe wording in both Name and Say, so the two
 * methods always agree on that case.
 */
namespace Galnevia.Client.Core;

/// <summary>
/// Spoken line for a stream that stands: the stalled stream, the turn in seconds, the counters across the last
/// window, then what the counters say about where the pictures stop - with the decoder's own words and the last link
/// report, because the picture changed one after another.
/// </summary>
internal static class StallLine
{
    /// <summary>The short name the diagnostics log gives the place a stall stands at.</summary>
    public static string Name(StallPlace place) => place switch
    {
        StallPlace.NoFrames => "no-frames",
        StallPlace.NotWhole => "not-whole",
        StallPlace.NotDecoded => "not-decoded",
        StallPlace.NotShown => "not-shown",
        _ => "no-keyframe",
    };

    /// <summary>
    /// A null decoder reads "not known" and a null link reads "no report yet", so the line is
    /// always complete. Any turn kind other than Began or GoesOn is told as the stream going on
    /// again after the seconds it stood.
    /// </summary>
    public static string Of(byte streamId, in StallTurn turn, string? decoder, Galnevia.Protocol.Session.LinkReportMessage? link)
    {
        var c = turn.Last;
        var where = turn.Kind switch
        {
            // "Began" and "goes on" are told apart: a record is written exactly when a stall begins, and repeating it on every turn
            // would fill the log's tail and shift it - continuity would come to light only from the recording of a device.
            StallTurnKind.Began => $"Stream {streamId} stands: {Say(turn.Place)}",
            StallTurnKind.GoesOn => $"Stream {streamId} still stands after {turn.Seconds:F1} s: {Say(turn.Place)}",
            _ => $"Stream {streamId} goes on after {turn.Seconds:F1} s ({Say(turn.Place)})",
        };
        // A negative Shown count means the count is not available, so it is written as words
        // instead of a number such as -1.
        var shown = c.Shown < 0 ? "not known" : c.Shown.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Loss is printed as a fraction times 100, so 0.025 reads "2.5 %".
        var net = link is null ? "no report yet" : $"loss {link.Loss * 100:F1} %, round trip {link.RoundTripMs} ms, queue {link.QueueMs} ms";
        // Invariant formatting keeps the decimal point a "." on every device culture, so 1.5 s
        // never prints as "1,5 s" and lines from different devices read alike.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{where}; in the last {turn.WindowSeconds:F1} s: {c.Chunks} chunks arrived, {c.Frames} pictures whole, {c.Decoded} decoded, "
            + $"{shown} shown, {c.Dropped} dropped, {c.Damaged} damaged, {c.Repaired} repaired; decoder {decoder ?? "not known"}; awaiting a keyframe: "
            + $"{(c.AwaitingKeyframe ? "yes" : "no")}; link: {net}");
    }

    private static string Say(StallPlace place) => place switch
    {
        StallPlace.NoFrames => "nothing arrives",
        StallPlace.NotWhole => "chunks arrive and no picture comes whole",
        StallPlace.NotDecoded => "pictures arrive and none is decoded",
        StallPlace.NotShown => "pictures are decoded and none goes to the screen",
        _ => "no keyframe comes",
    };
}
