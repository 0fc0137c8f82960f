/*
 * Turns control-pipe lines into typed events, and typed answers into lines. Outgoing lines are
 * built by string formatting. Free text is passed through JSON escaping and numbers are printed in
 * the invariant culture, so each answer stays one JSON object on one line. Incoming lines go
 * through Parse, which picks a branch by the "t" cell. Each cell is read through small helpers
 * that bound lengths and counts. They turn a malformed cell into null, "Unknown" or a skipped
 * entry, so a bad cell narrows a message instead of failing it. The class keeps no state between
 * calls.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Galnevia.Host.Runtime.Supervisor;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// The wire protocol of the control pipe, one JSON object per line:
/// <code>
/// streamer to service: {"t":"hb","state":"Active"}
///                      {"t":"pulse","state":"Active","session":"Console","streams":[[1,0.4],[2,0.7]],"input":2.1,"guard":0.0,"desktop":"Default"}
///                      {"t":"sas"}
///                      {"t":"update"}
///                      {"t":"presence","id":"32-hex"}
///                      {"t":"log","level":"ERR","message":"..."}
///                      {"t":"kbd-install","req":7,"table":"&lt;base64&gt;"}
///                      {"t":"kbd-release","req":8,"klid":"00000409"}
/// service to streamer: {"t":"session","event":"lock","sessionId":2} (also unlock, console-connect, console-disconnect, logon, logoff)
///                      {"t":"kbd-installed","req":7,"ok":true,"klid":"00000409"} {"t":"kbd-released","req":8,"ok":true}
///                      {"t":"stop"}
/// </code>
/// kbd-install and kbd-release carry a request number that the kbd-installed / kbd-released answer repeats. Every incoming line is untrusted input, and a line that does not parse, or does not answer to the grammar, parses to nothing.
/// </summary>
public static partial class ControlProtocol {
    /// <summary>
    /// The longest line the pipe carries, in bytes.
    /// </summary>
    public const int MaxLineBytes = 16 * 1024;

    /// <summary>
    /// The line that tells the streamer to stop.
    /// </summary>
    public const string StopLine = "{\"t\":\"stop\"}";

    /// <summary>
    /// The longest state the pipe carries; a longer one reads as "Unknown".
    /// </summary>
    private const int MaxStateLength = 32;

    /// <summary>
    /// The longest log message a line carries; longer is cut at the limit.
    /// </summary>
    private const int MaxLogMessageLength = 4096;
    /// <summary>
    /// The most stream entries of a pulse that are read; the rest are ignored.
    /// </summary>
    private const int MaxPulseStreams = 16;
    /// <summary>
    /// The longest session or desktop name of a pulse; a longer one is left out.
    /// </summary>
    private const int MaxPulseNameLength = 64;

    /// <summary>
    /// The longest base64 keyboard table a keyboard line may carry.
    /// </summary>
    private const int MaxBase64TableLength = 1368;

    /// <summary>
    /// Formats a supervisor session event as a line for the streamer.
    /// </summary>
    public static string FormatSession(SupervisorSessionEvent sessionEvent) =>
        $$$"""
        {"t":"session","event":"{{{EventName(sessionEvent.Kind)}}}","sessionId":{{{sessionEvent.SessionId.ToString(CultureInfo.InvariantCulture)}}}}
        """;

    /// <summary>
    /// Formats the answer to a keyboard install line: the request it answers, whether the install landed, and the KLID it was installed for.
    /// </summary>
    /// <param name="request">The number of the install line being answered.</param>
    /// <param name="klid">The KLID the layout was installed for; ignored while <paramref name="error"/> is set.</param>
    /// <param name="error">The reason the install failed, or <see langword="null"/> for an install that landed.</param>
    public static string FormatKeyboardInstalled(uint request, string klid, string? error) =>
        error == null
            ? FormattableString.Invariant($$"""{"t":"kbd-installed","req":{{request}},"ok":true,"klid":"{{JsonEncodedText.Encode(klid)}}"}""")
            : FormattableString.Invariant($$"""{"t":"kbd-installed","req":{{request}},"ok":false,"error":"{{JsonEncodedText.Encode(error)}}"}""");

    /// <summary>
    /// Formats the answer to a keyboard release line: the request it answers and whether the release landed.
    /// </summary>
    /// <param name="request">The number of the release line being answered.</param>
    /// <param name="error">The reason the release failed, or <see langword="null"/> for a release that landed.</param>
    public static string FormatKeyboardReleased(uint request, string? error) =>
        error == null
            ? FormattableString.Invariant($$"""{"t":"kbd-released","req":{{request}},"ok":true}""")
            : FormattableString.Invariant($$"""{"t":"kbd-released","req":{{request}},"ok":false,"error":"{{JsonEncodedText.Encode(error)}}"}""");

    /// <summary>
    /// The word of an event on the wire.
    /// </summary>
    public static string EventName(SupervisorSessionEventKind kind) =>
        kind switch {
            SupervisorSessionEventKind.Lock => "lock",
            SupervisorSessionEventKind.Unlock => "unlock",
            SupervisorSessionEventKind.ConsoleConnect => "console-connect",
            SupervisorSessionEventKind.ConsoleDisconnect => "console-disconnect",
            SupervisorSessionEventKind.Logon => "logon",
            SupervisorSessionEventKind.Logoff => "logoff",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };

    /// <summary>
    /// Parses one line read off the pipe into the event it carries, or <see langword="null"/> for anything the protocol does not hold. <paramref name="timestamp"/> is when the line was read. State names are held to plain ASCII letters and digits.
    /// </summary>
    public static ControlPipeEvent? Parse(string line, long timestamp) {
        // The document is disposed when Parse returns, so each branch copies its strings and
        // numbers into the event before then. Text that is not one JSON value throws
        // JsonException, which the catch below turns into null.
        try {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // A line must be an object whose "t" cell is a string. "[1]", "\"hb\"" and {"t":5} all
            // parse to null.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("t", out var typeElement) ||
                typeElement.ValueKind != JsonValueKind.String) {
                return null;
            }

            // The match is exact and case-sensitive, so {"t":"HB"} or any unknown word falls to
            // default and yields null. The other cells of a known type are optional, and each one
            // is read with its own fallback.
            switch (typeElement.GetString()) {
                case "hb":
                    // A heartbeat carries only the checked state and the read time. {"t":"hb"}
                    // with no state still counts, with state "Unknown".
                    return new ControlPipeEvent.Heartbeat(ReadState(root), timestamp);
                case "pulse":
                    return new ControlPipeEvent.Pulse(ReadPulse(root), timestamp);
                case "sas":
                    // sas and update carry no cells, so anything else on such a line is ignored.
                    return new ControlPipeEvent.SasRequested();
                case "update":
                    return new ControlPipeEvent.UpdateRequested();
                case "presence": {
                    var id = ReadString(root, "id");
                    // The id must be 32 hex digits with no hyphens or braces. It is written back
                    // in the same "N" form, so upper-case input comes out lower-case. A missing or
                    // malformed id drops the whole line.
                    return Guid.TryParseExact(id, "N", out var sessionId) ? new ControlPipeEvent.Presence(sessionId.ToString("N")) : null;
                }
                case "log": {
                    // A missing or non-string message still yields a log event, with an empty
                    // text.
                    var message = ReadString(root, "message") ?? string.Empty;
                    // Longer messages are cut, not refused: 5000 characters come through as the
                    // first 4096.
                    if (message.Length > MaxLogMessageLength) {
                        message = message[..MaxLogMessageLength];
                    }

                    return new ControlPipeEvent.StreamerLog(ParseLevel(ReadString(root, "level")), message);
                }
                case "kbd-install":
                    // Without a valid request number an answer could not name its request, so the
                    // line parses to null.
                    return TryReadRequest(root, out var installRequest) ? new ControlPipeEvent.KeyboardInstall(installRequest, ReadKeyboardTable(root)) : null;
                case "kbd-release": {
                    if (!TryReadRequest(root, out var releaseRequest)) {
                        return null;
                    }

                    // The klid is read through ReadKeyboardString, so a cell that cannot be read
                    // leaves klid null rather than dropping the release.
                    var klid = ReadKeyboardString(root, "klid");
                    // A release with a valid request number is always returned, even when its klid
                    // is refused, so the request can still be answered. The klid must be exactly
                    // eight lower-case hex digits: "00000409" passes, while "0000040A" or "409"
                    // become null.
                    return new ControlPipeEvent.KeyboardRelease(
                        releaseRequest,
                        klid is { Length: 8 } && klid.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')) ? klid : null);
                }
                default:
                    return null;
            }
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException) {
            // Only JSON and read failures turn into null; any other exception still reaches the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// Reads a keyboard line's request number; <see langword="false"/> for a missing, malformed or zero one.
    /// </summary>
    private static bool TryReadRequest(JsonElement root, out uint request) {
        // request is set before the chain so the out value is assigned even when the chain stops
        // at its first test.
        request = 0;
        // TryGetUInt32 refuses negative, fractional and too-large numbers, and 0 is refused after
        // it. So "req":7 reads 7, while -1, 1.5 and 0 all read false, and 0 never names a request.
        return root.TryGetProperty("req", out var element) &&
            element.ValueKind == JsonValueKind.Number &&
            element.TryGetUInt32(out request) &&
            request != 0;
    }

    /// <summary>
    /// Reads one keyboard line's string cell, <see langword="null"/> when it is missing or cannot be read.
    /// </summary>
    private static string? ReadKeyboardString(JsonElement root, string name) {
        try {
            // An InvalidOperationException from reading the cell becomes null here. Otherwise it
            // would reach Parse's catch and drop the whole line.
            return ReadString(root, name);
        } catch (InvalidOperationException) {
            return null;
        }
    }

    /// <summary>
    /// Builds a pulse from its cells: the state as for a heartbeat, the session and desktop names
    /// through ReadName, input and guard as plain numbers, and the streams as [stream, seconds]
    /// pairs.
    /// </summary>
    private static StreamerPulse ReadPulse(JsonElement root) {
        var streams = new List<StreamPictureAge>();
        if (root.TryGetProperty("streams", out var streamsElement) && streamsElement.ValueKind == JsonValueKind.Array) {
            // Take bounds the work to the first 16 entries whatever they hold, so a malformed
            // entry still uses up one of the 16 places.
            foreach (var pick in streamsElement.EnumerateArray().Take(MaxPulseStreams)) {
                // An entry counts only as a two-element array whose first number fits a byte and
                // whose second is a number. [1,0.4] is kept, while [300,0.4], [1] and [1,"x"] are
                // skipped without failing the pulse.
                if (pick.ValueKind == JsonValueKind.Array && pick.GetArrayLength() == 2 &&
                    pick[0].ValueKind == JsonValueKind.Number && pick[0].TryGetByte(out var stream) &&
                    pick[1].ValueKind == JsonValueKind.Number && pick[1].TryGetDouble(out var seconds)) {
                    streams.Add(new StreamPictureAge(stream, seconds));
                }
            }
        }

        // Missing cells never refuse a pulse: streams stays empty, and names and numbers become
        // null.
        return new StreamerPulse(ReadState(root), ReadName(root, "session"), streams, ReadNumber(root, "input"), ReadNumber(root, "guard"), ReadName(root, "desktop"));
    }

    /// <summary>
    /// A session or desktop name of the pulse; an empty or overlong one is left out.
    /// </summary>
    private static string? ReadName(JsonElement root, string name) {
        var value = ReadString(root, name);
        // Names are kept whole or dropped, never cut. A 64-character name is kept; an empty or
        // 65-character one becomes null.
        return value is { Length: > 0 and <= MaxPulseNameLength } ? value : null;
    }

    /// <summary>
    /// A number of a pulse line, <see langword="null"/> when it is missing or not a number.
    /// </summary>
    private static double? ReadNumber(JsonElement root, string name) {
        // Only JSON numbers count, so "input":"2.1" reads as null rather than being parsed from
        // text.
        return root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var value) ? value : null;
    }

    /// <summary>
    /// A state name read off a pipe line, held to ASCII letters and digits; anything else reads as "Unknown".
    /// </summary>
    private static string ReadState(JsonElement root) {
        var state = ReadString(root, "state");
        // A missing, empty or over-32-character state all read as the same "Unknown" word.
        if (string.IsNullOrEmpty(state) || state.Length > MaxStateLength) {
            return "Unknown";
        }

        // Every character must be an ASCII letter or digit. "Active" passes, while "Act ive",
        // "Active!" or any non-ASCII letter turn the whole state into "Unknown".
        foreach (var c in state) {
            if (!char.IsAsciiLetterOrDigit(c)) {
                return "Unknown";
            }
        }

        return state;
    }

    /// <summary>
    /// A string cell of a pipe line, <see langword="null"/> when it is missing or not one.
    /// </summary>
    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <summary>
    /// The severity named by a line's "level" cell; anything out of the word list is informational.
    /// </summary>
    private static LogLevel ParseLevel(string? level) =>
        level?.ToLowerInvariant() switch {
            "trace" or "trc" => LogLevel.Trace,
            "debug" or "dbg" => LogLevel.Debug,
            "warning" or "wrn" or "warn" => LogLevel.Warning,
            "error" or "err" or "fail" => LogLevel.Error,
            "critical" or "crit" => LogLevel.Critical,
            _ => LogLevel.Information,
        };
}
