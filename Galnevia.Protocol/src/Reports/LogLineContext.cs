/*
 * Writes and parses the bracketed correlation prefix on log lines. ToPrefix passes each id through
 * Session and Device and joins the ones that survive with ';'. TryRead reverses this, checking
 * each value through the same two normalizers, so any prefix the writer emits reads back. Both
 * ends share the Prefix constant and the "] " terminator, so changing either changes the format
 * that every sender and the server must agree on.
 */
namespace Galnevia.Protocol.Reports;

/// <summary>
/// The correlation ids a log line may carry, written as a bracketed prefix at the front of the message:
/// "[galnevia session=9f3c0a1d6b7e4c2908a5d1b6c4e7f2a0;device=1f2e3d4c5b6a79801f2e3d4c5b6a7980] message".
/// </summary>
/// <remarks>
/// <para>
/// A prefix keeps exactly one home for the value: the message, which the pipeline already uploads and the
/// server already files. Relocating the same ids into their own fields would duplicate every stored line for
/// the one report shape in which they happen to be constant.
/// </para>
/// <para>
/// Both keys are optional and independent, so a host line carries only <c>device</c> (the host has no session)
/// and a client line only <c>session</c> (it has no device name) — the same line never pairs a scope with an
/// id that scope does not have. The session is carried as a full 32-hex id: the server links it back to the
/// session report by <see cref="Galnevia.Protocol.SessionId.Suffix"/>, the short form the client buckets by. A key whose value is
/// empty or malformed is omitted rather than failing the line.
/// </para>
/// <para>
/// Reading the prefix back (<see cref="TryRead"/>) is what lets a host line reach the right device once a
/// machine has more than one of them: the upload is authenticated by a single machine-wide host secret, so the
/// header cannot say which device a line belongs to — the line itself has to. Lines that predate the prefix
/// read back as unscoped, which is exactly right: they could not be attributed before either.
/// </para>
/// <para>
/// Defined once here rather than once per sender. The host service and the streamer each carry their own copy
/// of the collector — they are separate, copy-shared projects — and the reader lives on the server, which
/// shares neither code nor a runtime with the hosts. This contract is the one place all three agree.
/// </para>
/// </remarks>
public sealed record LogLineContext(string? SessionId = null, string? DeviceId = null)
{
    /// <summary>
    /// The trailing space is part of the marker, so the key list starts exactly at Prefix.Length,
    /// which is where TryRead begins its search and its slice.
    /// </summary>
    private const string Prefix = "[galnevia ";

    /// <summary>The session id as it travels in a log prefix, or null when it is not one.</summary>
    public static string? Session(string? value) =>
        Galnevia.Protocol.SessionId.TryParse(value, out _) ? value : null;

    /// <summary>The device id as it travels in a log prefix, or null when it is not one.</summary>
    public static string? Device(string? value) =>
        value is { Length: 32 } && value.All(char.IsAsciiHexDigit) ? value.ToLowerInvariant() : null;

    /// <summary>The bracketed header, or the empty string when neither id is carried.</summary>
    public string ToPrefix()
    {
        // Capacity two because there are only two keys, and each is added at most once.
        var parts = new List<string>(2);
        var session = Session(SessionId);
        // Session is always written before device. An id that fails its normalizer is silently
        // dropped, so SessionId "abc" with a valid DeviceId still yields a device-only prefix.
        if (session != null) parts.Add("session=" + session);
        var device = Device(DeviceId);
        if (device != null) parts.Add("device=" + device);
        // Returning "" rather than null lets a caller prepend the result unconditionally to every
        // line.
        return parts.Count == 0 ? "" : Prefix + string.Join(';', parts) + "] ";
    }

    /// <summary>Reads a line's prefix back off it, when it carries the <see cref="ToPrefix"/> header.</summary>
    /// <remarks>
    /// The prefix format is defined once, here, and <see cref="ToPrefix"/> writes it — so the reader cannot
    /// drift from the writer. An id that is not well formed makes the line read as unscoped: a log line
    /// arrives over a network, from a build that may be older than this reader, and ingest has to keep every
    /// line it can still place.
    /// </remarks>
    public static bool TryRead(string message, out LogLineContext context, out string remainder)
    {
        context = new LogLineContext();
        remainder = message;
        // On every false return, context stays empty and remainder is the untouched message, so
        // the caller can store the line as unscoped without special handling.
        if (!message.StartsWith(Prefix, StringComparison.Ordinal)) return false;

        // The bound keeps a "] " deep in the message body from being taken as the header's end. A
        // device-only header closes at index 48 (9 + 7 + 32), well under 100.
        var end = message.IndexOf("] ", Prefix.Length, StringComparison.Ordinal);
        if (end < 0 || end > 100) return false;

        string? session = null;
        string? device = null;
        foreach (var part in message[Prefix.Length..end].Split(';'))
        {
            // A repeated key or a malformed value falls through both checks to the rejection
            // below; "session=xyz" does not start with "device=", so it cannot be rescued there.
            if (part.StartsWith("session=", StringComparison.Ordinal) && session is null)
            {
                var value = Session(part[8..]);
                if (value != null) { session = value; continue; }
            }
            if (part.StartsWith("device=", StringComparison.Ordinal) && device is null)
            {
                // Device lowercases, so an uppercase hex id in the line reads back lowercase, the
                // same form ToPrefix writes.
                var value = Device(part[7..]);
                if (value != null) { device = value; continue; }
            }
            // An unknown key, an empty part such as one left by ";;", a duplicate or a bad value
            // rejects the whole prefix rather than keeping half of it.
            return false;
        }
        if (session is null && device is null) return false;

        context = new LogLineContext(session, device);
        // Skips the two-character "] " terminator, so the remainder is the message exactly as the
        // sender wrote it.
        remainder = message[(end + 2)..];
        return true;
    }
}
