/*
 * Converts signalling frames to and from JSON with one shared, read-only set of serializer
 * options. Writing uses each frame's runtime type, so every property of the concrete record is
 * emitted. Reading parses into a JsonDocument, checks that the root is an object with a string
 * "type", looks that tag up in a fixed map, and then deserialises the whole object into the mapped
 * record. Parse failures, unknown tags and invalid contents all surface as
 * SignalingFormatException. ToString prints only the tag plus a key marker or an 8-character key
 * prefix.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnevia.Protocol.Signaling;

/// <summary>
/// Serialises <see cref="SignalingMessage"/> frames and resolves their <c>type</c>
/// discriminator. The signalling channel is the one place the protocol always
/// uses JSON (see the protocol docs): the messages are small, infrequent and large
/// parts of their payload are opaque strings supplied by the media stack.
/// </summary>
public static class SignalingJson
{
    /// <summary>
    /// Frozen by CreateOptions, so the one instance can be shared by all callers and cannot be
    /// changed later.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = CreateOptions();

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Ping" is an unknown tag. A concrete record
    /// left out of this map can still be serialised, but receiving it throws as unknown.
    /// </summary>
    private static readonly Dictionary<string, Type> TypesByName = new(StringComparer.Ordinal)
    {
        [HostHelloSignal.TypeName] = typeof(HostHelloSignal),
        [HostWelcomeSignal.TypeName] = typeof(HostWelcomeSignal),
        [HostRejectedSignal.TypeName] = typeof(HostRejectedSignal),
        ["host.trust"] = typeof(HostTrustSignal),
        [HostMonitorsSignal.TypeName] = typeof(HostMonitorsSignal),
        ["client.hello"] = typeof(ClientHelloSignal),
        ["client.welcome"] = typeof(ClientWelcomeSignal),
        ["client.rejected"] = typeof(ClientRejectedSignal),
        ["session.request"] = typeof(SessionRequestSignal),
        ["session.offer"] = typeof(SessionOfferSignal),
        ["session.answer"] = typeof(SessionAnswerSignal),
        ["session.ready"] = typeof(SessionReadySignal),
        ["session.failed"] = typeof(SessionFailedSignal),
        ["session.end"] = typeof(SessionEndSignal),
        ["token.refresh"] = typeof(TokenRefreshSignal),
        ["token.refreshed"] = typeof(TokenRefreshedSignal),
        ["token.rejected"] = typeof(TokenRejectedSignal),
        ["ping"] = typeof(PingSignal),
        ["pong"] = typeof(PongSignal),
        ["diagnostics.collect"] = typeof(DiagnosticsCollectSignal),
        ["host.update"] = typeof(HostUpdateSignal),
        ["session.asking"] = typeof(SessionAskingSignal),
        ["session.yield"] = typeof(SessionYieldSignal),
        ["session.yield.answer"] = typeof(SessionYieldAnswerSignal),
    };

    private static JsonSerializerOptions CreateOptions()
    {
        // Nullable and required-parameter checks make a null or missing non-optional field fail
        // while reading. Null optional fields are left out when writing. The relaxed encoder
        // leaves characters such as '+' and '<' unescaped, which suits base64 keys.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            RespectNullableAnnotations = true,
            RespectRequiredConstructorParameters = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        // populateMissingResolver installs the default reflection resolver before the options are
        // frozen, so they are usable without further setup.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    /// <summary>Serialises a frame to JSON.</summary>
    public static string Serialize(SignalingMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Passing the runtime type rather than the declared base type makes the concrete record's
        // properties be written, not just Type.
        return JsonSerializer.Serialize(message, message.GetType(), Options);
    }

    /// <summary>Serialises a frame to UTF-8 JSON bytes.</summary>
    public static byte[] SerializeToUtf8Bytes(SignalingMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), Options);
    }

    /// <summary>
    /// Parses a frame. Unknown <c>type</c> values produce a
    /// <see cref="SignalingFormatException"/> so receivers can ignore frames from a
    /// newer peer (forward compatibility).
    /// </summary>
    public static SignalingMessage Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            // FromDocument finishes reading before the using block disposes the document.
            using var document = JsonDocument.Parse(json);
            return FromDocument(document);
        }
        catch (Exception e) when (IsFormatError(e))
        {
            throw new SignalingFormatException("The signalling frame is not valid JSON.", e);
        }
    }

    /// <inheritdoc cref="Deserialize(string)"/>
    public static SignalingMessage Deserialize(ReadOnlyMemory<byte> utf8Json)
    {
        // No null check is needed because ReadOnlyMemory is a struct; empty input fails in Parse
        // as a format error.
        try
        {
            using var document = JsonDocument.Parse(utf8Json);
            return FromDocument(document);
        }
        catch (Exception e) when (IsFormatError(e))
        {
            throw new SignalingFormatException("The signalling frame is not valid JSON.", e);
        }
    }

    private static SignalingMessage FromDocument(JsonDocument document)
    {
        var root = document.RootElement;
        // Inputs such as "[]" or "42" stop here.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new SignalingFormatException("A signalling frame must be a JSON object.");
        }
        // A present but non-string tag, for example {"type":5}, is rejected the same way as a
        // missing one.
        if (!root.TryGetProperty("type", out var typeProperty) ||
            typeProperty.ValueKind != JsonValueKind.String)
        {
            throw new SignalingFormatException("The signalling frame has no string field 'type'.");
        }

        // The ValueKind check above guarantees that GetString returns a non-null value.
        var type = typeProperty.GetString()!;
        if (!TypesByName.TryGetValue(type, out var clrType))
        {
            // Echoed tags are capped: a 100-character tag is shown as its first 64 characters
            // followed by "...".
            throw new SignalingFormatException($"Unknown signalling message type '{Truncate(type)}'.");
        }

        SignalingMessage? message;
        try
        {
            // Reads the whole object again, with the nullable and required checks from Options
            // applied.
            message = (SignalingMessage?)root.Deserialize(clrType, Options);
        }
        catch (Exception e) when (IsFormatError(e))
        {
            throw new SignalingFormatException($"The signalling frame '{type}' is malformed: {e.Message}", e);
        }

        return message ?? throw new SignalingFormatException($"The signalling frame '{type}' is empty.");
    }

    /// <summary>
    /// Only JSON and invalid-operation exceptions are wrapped; any other exception passes through
    /// unchanged.
    /// </summary>
    private static bool IsFormatError(Exception e) => e is JsonException or InvalidOperationException;

    private static string Truncate(string value) => value.Length <= 64 ? value : value[..64] + "...";
}

/// <summary>
/// A signalling-channel frame. The wire form is the <c>type</c>-tagged union of the
/// concrete records in this namespace, encoded as JSON with <c>type</c> first.
/// <see cref="SignalingJson"/> resolves the tag and turns unknown tags into
/// <see cref="SignalingFormatException"/>, since a receiver that does not yet know a
/// message type should ignore it (forward compatibility) rather than treat it as corruption.
/// </summary>
/// <remarks>
/// <see cref="ToString"/> prints only the tag, plus a key marker or a short key prefix
/// where a frame carries one, so frames can be logged without their payload.
/// </remarks>
public abstract record SignalingMessage
{
    protected SignalingMessage(string type) => Type = type;

    /// <summary>
    /// Order -1 sorts Type ahead of the default-order properties at 0, so the tag is written first.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type { get; }

    /// <summary>
    /// The first matching arm wins. An AccountKey of "ABCDEFGHIJ" prints "host.trust ABCDEFGH"; a
    /// key shorter than 8 characters prints just "host.trust".
    /// </summary>
    public sealed override string ToString() => this switch
    {
        SessionRequestSignal { SshKey: not null } => Type + " <key>",
        SessionOfferSignal { Ask.SshKey: not null } => Type + " <key>",
        HostTrustSignal { AccountKey: { Length: >= 8 } accountKey } => Type + " " + accountKey[..8],
        _ => Type,
    };
}
