/*
 * Builds and parses the newline-framed JSON lines of a local pipe exchange: a hello, a pair or
 * unpair request, and a result. Each builder writes one fixed shape by hand. Each parser returns
 * null rather than throwing for anything outside that shape. ReadLineAsync takes one bounded line
 * off a stream, and Bytes frames an outgoing line with the newline it expects.
 */
using System.Text;
using System.Text.Json;

namespace Galnevia.Protocol.Pairs;

/// Local pipe between the app and a service. Newline-framed JSON.
public sealed record PairHello(string DeviceId, byte[] Nonce)
{
    /// <summary>
    /// Prints only DeviceId, so the nonce bytes never appear in the text.
    /// </summary>
    public override string ToString() => "PairHello { DeviceId = " + DeviceId + " }";
}

public sealed record PairRequest(string? Proof)
{
    /// <summary>
    /// A null proof marks an unpair, and ParseRequest builds one only from an unpair line.
    /// </summary>
    public bool IsUnpair => Proof is null;

    public override string ToString() => IsUnpair ? "PairRequest { unpair }" : "PairRequest { pair }";
}

public static class PairPipeMessages
{
    public const string PipeName = "Galnevia.Pairs.v1";
    public const int MaxLineBytes = 4096;
    public const int NonceSize = 32;
    public const string Recorded = "recorded", Renewed = "renewed", Removed = "removed", Refused = "refused";

    private const int MaxDeviceIdLength = 64, MaxWordLength = 64;
    /// <summary>
    /// Invalid UTF-8 in a received line throws rather than decoding to replacement characters, and
    /// Bytes writes no byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// Parsed without allowing a repeated name: a second proof could otherwise be smuggled past a
    /// reader whose framing had cut the first one short.
    private static readonly JsonDocumentOptions Strict = new() { AllowDuplicateProperties = false };

    public const string UnpairLine = /*lang=json*/ "{\"t\":\"unpair\"}";

    /// Built by hand, not through JsonSerializer, so the shape and key order of the line stay fixed.
    public static string PairLine(string proof) => "{\"t\":\"pair\",\"proof\":\"" + JsonEncodedText.Encode(proof) + "\"}";

    public static string HelloLine(string deviceId, ReadOnlySpan<byte> nonce)
    {
        // These checks keep the unescaped concatenation below sound: a bad id, or a nonce of any
        // length other than 32 bytes, throws instead of producing a line.
        if (!IsPlainId(deviceId)) throw new ArgumentException("The device id is not a plain id.", nameof(deviceId));
        if (nonce.Length != NonceSize) throw new ArgumentException($"The nonce is {NonceSize} bytes long.", nameof(nonce));
        // Both values are checked ASCII above, so neither needs JSON escaping.
        return "{\"t\":\"hello\",\"deviceId\":\"" + deviceId + "\",\"nonce\":\"" + Convert.ToBase64String(nonce) + "\"}";
    }

    /// <summary>
    /// The why key is written only when a reason is given, and both values are escaped so quotes or
    /// control characters cannot break the line.
    /// </summary>
    public static string ResultLine(string status, string? why = null) =>
        why is null
            ? "{\"t\":\"result\",\"status\":\"" + JsonEncodedText.Encode(status) + "\"}"
            : "{\"t\":\"result\",\"status\":\"" + JsonEncodedText.Encode(status)
              + "\",\"why\":\"" + JsonEncodedText.Encode(why) + "\"}";

    /// Null for anything that isn't a well-formed hello in this exact shape.
    public static PairHello? ParseHello(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // A non-object root, or a t field that is missing, not a string or different, gives
            // null.
            if (root.ValueKind != JsonValueKind.Object || Text(root, "t") != "hello") return null;
            var deviceId = Text(root, "deviceId");
            if (deviceId is null || !IsPlainId(deviceId)) return null;
            // The nonce must be the canonical Base64 of exactly 32 bytes, or null comes back.
            var nonce = CanonicalBase64(Text(root, "nonce"), NonceSize);
            if (nonce is null) return null;
            return new PairHello(deviceId, nonce);
        }
        catch (JsonException) { return null; }
    }

    public static PairRequest? ParseRequest(string line)
    {
        try
        {
            // With strict parsing a repeated key raises a JsonException, which the catch turns
            // into null.
            using var document = JsonDocument.Parse(line, Strict);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var names = root.EnumerateObject().Select(property => property.Name).ToArray();
            switch (Text(root, "t"))
            {
                case "unpair":
                    // An unpair line must hold t and nothing else.
                    return names.Length == 1 && names[0] == "t" ? new PairRequest(Proof: null) : null;
                case "pair":
                    // With two names, one of them proof, the other can only be t, so no extra key
                    // gets through. A proof that isn't a JSON string rejects the line.
                    return names.Length == 2 && names.Contains("proof") && Text(root, "proof") is { } proof
                        ? new PairRequest(proof)
                        : null;
                default:
                    return null;
            }
        }
        catch (JsonException) { return null; }
    }

    /// Status and reason, each reduced to its plain word first.
    public static (string Status, string? Why)? ParseResult(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Text(root, "t") != "result") return null;
            // An empty status after reduction rejects the line, while a reason that reduces to
            // nothing simply becomes null.
            var status = Word(Text(root, "status"));
            if (status is not { Length: > 0 }) return null;
            return (status, Word(Text(root, "why")));
        }
        catch (JsonException) { return null; }
    }

    /// Decoded only when the text is the canonical encoding of exactly this many bytes, so a nonce has
    /// one spelling and a longer one cannot ride along inside a valid-looking field.
    public static byte[]? CanonicalBase64(string? text, int size)
    {
        // For 32 bytes this is (32 + 2) / 3 * 4 = 44 characters, padding included.
        if (text is null || text.Length != (size + 2) / 3 * 4) return null; // only the exact canonical length
        var bytes = new byte[size];
        // Re-encoding and comparing rejects spellings that decode to the same bytes but differ in
        // unused trailing bits.
        return Convert.TryFromBase64String(text, bytes, out var written)
            && written == size
            && Convert.ToBase64String(bytes) == text
                ? bytes
                : null;
    }

    public static async Task<string?> ReadLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The spare byte lets 4096 bytes plus a newline fit. If all 4097 bytes fill without a
        // newline, the loop ends.
        var buffer = new byte[MaxLineBytes + 1];
        var used = 0;
        while (used < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(used), cancellationToken).ConfigureAwait(false);
            if (read == 0) return null; // the other end went away before finishing its line

            // Only the bytes just read are searched, because earlier ones were already checked and
            // held no newline.
            var newline = Array.IndexOf(buffer, (byte)'\n', used, read);
            used += read;
            // The newline is excluded and a trailing carriage return trimmed, so CRLF lines read
            // the same.
            if (newline >= 0) return Utf8.GetString(buffer, 0, newline).TrimEnd('\r');
        }
        return null; // no newline inside the bound, so this is no line of the protocol
    }

    public static byte[] Bytes(string line) => Utf8.GetBytes(line + "\n");

    private static bool IsPlainId(string? id) =>
        id is { Length: > 0 and <= MaxDeviceIdLength } && id.All(static c => char.IsAsciiLetterOrDigit(c) || c == '-');

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// Lower-case letters and spaces only, at most sixty-four of them, trimmed; null when nothing is left.
    private static string? Word(string? text)
    {
        if (text is null) return null;
        // Other characters are dropped, not rejected, before the 64-character cap and the trim, so
        // "Busy: try later" becomes "usy try later".
        var letters = new string(text.Where(static c => char.IsAsciiLetterLower(c) || c == ' ').Take(MaxWordLength).ToArray()).Trim();
        return letters.Length == 0 ? null : letters;
    }
}
