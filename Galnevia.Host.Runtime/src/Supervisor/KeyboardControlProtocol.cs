/*
 * Defines the JSON frames of the keyboard-control exchange: constants for the type words and
 * property names, builders that write install and release requests by string interpolation, and
 * readers that pull the request id and the ok/klid/error reply out of a parsed JsonElement into a
 * KeyboardInstallResult. Base64 text and invariant decimal digits need no JSON escaping, so the
 * builders can embed the table and id directly. TryReadRequest accepts any root kind, while
 * ReadReply expects an object root.
 */
using System.Text.Json;

namespace Galnevia.Host.Runtime.Supervisor;

/// <summary>Outcome of one install round trip, wire-safe on both ends.</summary>
/// <param name="Ok"><b>false</b> is a rejection; <paramref name="Klid"/> is
/// null then and <paramref name="Error"/> says why.</param>
/// <param name="Klid">The keyboard family the helper resolved (8 lowercase
/// hex, an HKL's low word); null whenever <paramref name="Ok"/> is false.</param>
public sealed record KeyboardInstallResult(bool Ok, string? Klid, string? Error)
{
    /// <summary>The helper's unavailability answer, and the one carrier the
    /// broker synthesises too, for a reply that never arrives.</summary>
    public static KeyboardInstallResult Unavailable { get; } = new(false, null, "unavailable");
}

/// <summary>
/// Wire words of the package-10 keyboard-control exchange, shared by
/// <see cref="HelperSupervisorLink"/> and the helper's
/// <see cref="HelperSessionSupervisor"/> so neither spells a word the other
/// doesn't know. The broker stays JSON-blind: it forwards these frames
/// verbatim in both directions, with no per-type arm to speak of.
/// </summary>
/// <remarks>
/// Requests travel broker→helper, replies helper→broker; the id pairs them
/// across a helper supervisor replacement, whose orphaned reply the broker
/// swallows. The Unavailable answer is not a wire word: a surface with no
/// live helper synthesises <c>{ok:false, error:"unavailable"}</c> locally, so
/// the helper acknowledgements carry no such path. The complete exchange —
/// framing, answers, timing — lives in <c>specs/host-broker-protocol.md</c>,
/// "Helper keyboard-control port".
/// </remarks>
public static class KeyboardControlProtocol
{
    /// <summary>Client → helper frame type: arm a translator install.</summary>
    public const string Install = "kbd-install";

    /// <summary>Helper → client answer to <see cref="Install"/>.</summary>
    public const string Installed = "kbd-installed";

    /// <summary>Client → helper frame type: remove a translator by KLID.</summary>
    public const string Release = "kbd-release";

    /// <summary>Helper → client answer to <see cref="Release"/>.</summary>
    public const string Released = "kbd-released";

    /// <summary>The frame's type word (<c>/t</c>).</summary>
    public const string TypeProperty = "t";

    /// <summary>The round-trip identifier (<c>/req</c>), absent on pace frames.</summary>
    public const string RequestProperty = "req";

    /// <summary>The base64 VK→VK table on an install (<c>/table</c>).</summary>
    public const string TableProperty = "table";

    /// <summary>The keyboard family on a release, and on a successful install result.</summary>
    public const string KlidProperty = "klid";

    /// <summary>Whether the frame succeeded (<c>/ok</c>).</summary>
    public const string OkProperty = "ok";

    /// <summary>Why it failed (<c>/error</c>); absent is internal I/O failure.</summary>
    public const string ErrorProperty = "error";

    /// <summary>
    /// The table's decoded ceiling: a table longer than this is rejected
    /// (<c>specs/host-broker-protocol.md</c>, "Wire shape").
    /// </summary>
    public const int MaxTableBytes = 1024;

    /// <summary>
    /// The base64 length of a full <see cref="MaxTableBytes"/> table — the
    /// wire budget's headline, <see cref="FrameWire.MaxHeaderLength"/>'s.
    /// </summary>
    public const int MaxBase64Length = 1368;

    /// <summary>
    /// Extracts the correlation id, or 0 when the frame carries none or a
    /// malformed one — the caller's proof of a request-less frame either way.
    /// </summary>
    public static bool TryReadRequest(JsonElement root, out uint request)
    {
        // Set first so that every false path leaves request at 0.
        request = 0;
        // Each test short-circuits to false: a non-object root, a missing req, a non-number such
        // as "7", or a number outside uint such as -1, 1.5 or 4294967296. An explicit 0 parses but
        // still returns false, so 0 never counts as an id.
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(RequestProperty, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetUInt32(out request)
            && request != 0;
    }

    /// <summary>Whether <paramref name="klid"/> is 8 lowercase hex — the form
    /// the helper's install reports and the broker's release validation holds
    /// it to.</summary>
    public static bool IsReleaseKlid(string? klid)
    {
        // The property pattern rejects null and every length other than 8 in one test.
        if (klid is not { Length: 8 }) return false;
        // IndexOfAnyExcept returns -1 only when every character is in the set, so uppercase fails:
        // "0000040C" finds 'C' at index 7 and returns false, while "0000040c" passes.
        return klid.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;
    }

    /// <summary>The canonical broker→helper request frame for the install;
    /// <paramref name="table"/> at most <see cref="MaxTableBytes"/> — the
    /// caller's clamp, so the frame parses within
    /// <see cref="FrameWire.MaxHeaderLength"/>.</summary>
    internal static string FormatInstall(uint request, ReadOnlySpan<byte> table) =>
        $"{{\"{TypeProperty}\":\"{Install}\",\"{RequestProperty}\":{request.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
        $"\"{TableProperty}\":\"{Convert.ToBase64String(table)}\"}}";

    /// <summary>The canonical broker→helper request frame for a release.</summary>
    internal static string FormatRelease(uint request, string klid) =>
        $"{{\"{TypeProperty}\":\"{Release}\",\"{RequestProperty}\":{request.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
        $"\"{KlidProperty}\":\"{klid}\"}}";

    /// <summary>
    /// Decodes a helper reply's three-way <c>/ok</c>: a boolean answer
    /// (a <c>false</c> carries its <c>/error</c> and no KLID), or
    /// <c>null</c> when the frame is malformed outright.
    /// </summary>
    internal static KeyboardInstallResult? ReadReply(JsonElement root)
    {
        // A missing ok yields null, meaning malformed, not a rejection. Unlike TryReadRequest,
        // there is no kind check here, and JsonElement.TryGetProperty throws
        // InvalidOperationException on a non-object root.
        if (!root.TryGetProperty(OkProperty, out var ok)) return null;
        // A true ok succeeds with whatever string klid is present, or a null klid, and its form is
        // not checked here. A false ok counts only with a string error. So {"ok":false} without an
        // error, or an ok of "true" or 1, all map to null.
        return ok.ValueKind switch
        {
            JsonValueKind.True => new KeyboardInstallResult(true, ReadString(root, KlidProperty), null),
            JsonValueKind.False when ReadString(root, ErrorProperty) is { } error => new(false, null, error),
            _ => null,
        };
    }

    /// <summary>
    /// Returns null for an absent property and for any non-string value, JSON null and numbers
    /// included, so a wrong type reads the same as a missing one.
    /// </summary>
    private static string? ReadString(JsonElement root, string property) =>
        root.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
}
