/*
 * Reports the streaming engine's situation to the supervisor in two forms built from the same
 * record of facts. ToLine copies the fields into the private Line record, which fixes the JSON
 * names and their order, and serialises it with null fields left out. Describe joins readable
 * phrases with "; " and always includes state, input, hook and desktop phrases, adding session and
 * stream phrases when they exist. The ages in the JSON go through Rounded, while Describe formats
 * the raw values with "0.#" in the invariant culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Supervisor;

/// <summary>
/// What the streaming engine says about its own situation on one supervision
/// pass (platform §13.1): its coarse state, the picture age of every stream
/// the session owns, how long ago the client's last input reached it, and
/// whether the hooks have been failing their self-check.
/// </summary>
/// <remarks>
/// <para>
/// The serialised form – see <see cref="ToLine"/> – is the agent's
/// <c>streamer</c> verb (platform §14.7) and the supervisor's
/// <c>AgentPulse</c> DTO agreed byte-faithful: <c>t</c>, <c>state</c>,
/// <c>session</c>, <c>streams</c>, <c>input</c>, <c>guard</c>,
/// <c>desktop</c>. Ages are seconds refined to a tenth; <c>session</c>,
/// <c>input</c>, <c>guard</c> and <c>desktop</c> are omitted, not null, when
/// there is nothing to report.
/// </para>
/// <para>
/// Liveness decisions never read this record – they measure the time since
/// the last <em>line</em>, which is what makes every pulse, changed or not,
/// count as a heartbeat. The record therefore carries facts only; it computes
/// no verdicts, not even "is the streamer healthy".
/// </para>
/// </remarks>
public sealed record StreamerPulse(

    /// <summary>The streaming engine's state, from <c>StreamerState</c>.</summary>
    string State,

    /// <summary>The live session, or <c>null</c> in the listening window.</summary>
    string? SessionId,

    /// <summary>Every stream the session owns, whether or not it has a client.</summary>
    IReadOnlyList<StreamPictureAge> Streams,

    /// <summary>
    /// Seconds since the client's last input reached the session, measured at
    /// the engine boundary; <c>null</c> before any has arrived. An idle
    /// morning grows this until the next supervision pass, still as one pulse.
    /// </summary>
    double? InputSeconds,

    /// <summary>
    /// Seconds the hooks have been failing their self-check; <c>null</c> while
    /// they pass. A broken install is announced here, never by a quiet daemon.
    /// </summary>
    double? GuardFailingSeconds,

    /// <summary>
    /// The desktop the session's input hooks attached on, verbatim as the
    /// engine reports it – <c>Main</c> is the interactive console; anything
    /// else means pointer input is not where the picture is – or
    /// <c>null</c> when no input desktop could be opened at all.
    /// </summary>
    string? Desktop)
{
    /// <summary>The agent's stdout is JSON lines; fields without a value are left out.</summary>
    private static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// The pulse as one JSON line – the constants of the platform spec §14.7 –
    /// with ages rounded to a tenth; no trailing newline.
    /// </summary>
    public string ToLine()
    {
        // Each stream becomes a two-number array of id and age, so stream 2 at 3.46 s is written
        // as [2,3.5]. A null input or guard age stays null here, so the serialiser leaves it out.
        // The JSON keys follow Line's parameter order, starting with "t":"pulse".
        Line line = new("pulse",
            State,
            SessionId,
            Streams.Select(s => new[] { (double)s.StreamId, Rounded(s.Seconds) }).ToArray(),
            InputSeconds is { } input ? Rounded(input) : null,
            GuardFailingSeconds is { } guard ? Rounded(guard) : null,
            Desktop);

        // WhenWritingNull drops a null session, input, guard or desktop key entirely. Streams is
        // never null here, and an empty list is written as []. The output is compact JSON with no
        // newline, so the caller decides how lines are framed.
        return JsonSerializer.Serialize(line, Options);
    }

    /// <summary>
    /// The exact string the supervisor logs and carries into a recovery event:
    /// the earlier wording, extended with the picture age (platform §13.1).
    /// </summary>
    public string Describe()
    {
        // The state phrase always comes first, so every description starts with "state ".
        var lines = new List<string> { "state " + State };
        // The session phrase is added only when there is a session; in the listening window it is
        // left out entirely.
        if (SessionId is not null) lines.Add("session " + SessionId);
        // The "0.#" format drops a trailing zero, so 3.0 prints as "3" and 3.46 as "3.5". The
        // invariant culture keeps a dot as the decimal separator whatever the host's locale.
        lines.AddRange(Streams.Select(s => string.Create(CultureInfo.InvariantCulture, $"stream {s.StreamId}: last picture {s.Seconds:0.#} s ago")));
        // This phrase is always present: a null age is written as a fixed sentence instead of
        // being left out, unlike the JSON.
        lines.Add(InputSeconds is { } input
            ? string.Create(CultureInfo.InvariantCulture, $"last input of the client {input:0.#} s ago")
            : "no input of the client yet");
        // A null guard age means the hooks pass their self-check, so that sentence is written
        // instead of an age.
        lines.Add(GuardFailingSeconds is { } guard
            ? string.Create(CultureInfo.InvariantCulture, $"the hooks have failed their self-check for {guard:0.#} s")
            : "the hooks pass their self-check");
        // A null desktop reads "unknown" here, whereas the JSON omits the key.
        lines.Add("input desktop " + (Desktop ?? "unknown"));
        // With no session and no streams the result has exactly four parts: state, input, hooks
        // and desktop.
        return string.Join("; ", lines);
    }

    /// <summary>
    /// double.Round with two arguments rounds a midpoint to the even digit, so an exact 0.25
    /// becomes 0.2 and 0.75 becomes 0.8. Only ToLine uses this method.
    /// </summary>
    private static double Rounded(double seconds) => double.Round(seconds, 1);

    /// <summary>The serialised line: stable names and key order, value absent ⇒ field omitted rather than null.</summary>
    private sealed record Line(
        [property: JsonPropertyName("t")] string T,
        [property: JsonPropertyName("state")] string State,
        [property: JsonPropertyName("session")] string? Session,
        [property: JsonPropertyName("streams")] double[][] Streams,
        [property: JsonPropertyName("input")] double? Input,
        [property: JsonPropertyName("guard")] double? Guard,
        [property: JsonPropertyName("desktop")] string? Desktop);
}
