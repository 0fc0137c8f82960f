/*
 * Defines the report vocabulary and wire format: the kind, side and platform strings, the shared
 * JSON options, the envelope that wraps any body with its metadata and length ceilings, and the
 * environment DTO. A sender calls ReportEnvelope.Create, which serializes the body into a
 * JsonElement under ReportJson.Options. A receiver checks Kind and Side with the IsKnown methods
 * and turns Body back into a DTO with ReadBody under the same options. ReportPlatforms.Of reads a
 * missing platform as Windows, so older envelopes still file correctly.
 */
namespace Galnevia.Protocol.Reports;

/// <summary>
/// The diagnostic-report shape that is uploaded.
/// One endpoint, one envelope; the kind only says how the body is read.
/// </summary>
public static class ReportKinds
{
    /// <summary>An unhandled exception, on either side.</summary>
    public const string Crash = "crash";

    /// <summary>Why a streaming session ended: errors, reconnects, timings.</summary>
    public const string Session = "session";

    /// <summary>Resource use, on a timer, for as long as a session lives.</summary>
    public const string Health = "health";

    /// <summary>The machine a report came from.</summary>
    public const string Environment = "environment";

    /// <summary>The recent log lines of one side, attached after the report.</summary>
    public const string Logs = "logs";

    /// <summary>The window stopped answering — the message loop is wedged. Posted by the watchdog over its own pipe.</summary>
    public const string Hang = "hang";

    /// <summary>
    /// Constant patterns compare ordinally and case-sensitively: "Crash" and " crash" are unknown,
    /// and a null argument simply matches nothing and returns false.
    /// </summary>
    public static bool IsKnown(string kind) =>
        kind is Crash or Session or Health or Environment or Logs or Hang;
}

/// <summary>
/// Which side posted the report.
/// Host and client speak in separate channels — a different agent, version and second service — and their faults
/// happen independently, so a host crash file never surfaces in a client report.
/// </summary>
public static class ReportSides
{
    /// <summary>
    /// These strings travel on the wire and are matched exactly, so renaming one makes reports from
    /// existing builds fail IsKnown.
    /// </summary>
    public const string HostService = "host-service";
    public const string HostStreamer = "host-streamer";
    public const string ClientWindow = "client-window";
    public const string ClientCli = "client-cli";

    public static bool IsKnown(string side) =>
        side is HostService or HostStreamer or ClientWindow or ClientCli;

    /// <summary>
    /// False for both client sides and also for any unknown string, so a false result does not by
    /// itself mean the report came from a client.
    /// </summary>
    public static bool IsHost(string side) => side is HostService or HostStreamer;
}

/// <summary>
/// Which operating system, and therefore which agent, the report came from.
/// Like <see cref="ReportSides"/> this is additive: a build that predates the field still speaks for Windows,
/// the channel's native platform, and only a build that knows of another one says so. The server keeps one
/// correlation spine and one issue tracker per platform (<c>Windows-XX</c>, <c>Mac-XX</c>, <c>Linux-XX</c>),
/// which is what lets a fault on each platform be filed apart.
/// </summary>
public static class ReportPlatforms
{
    /// <summary>
    /// Stored lowercase, matching what Of produces, so a normalized value compares directly against
    /// these constants.
    /// </summary>
    public const string WindowsX64 = "windows-x64";
    public const string MacArm64 = "mac-arm64";
    public const string LinuxX64 = "linux-x64";
    /// <summary>
    /// Of does not check membership: null, "" or "  " become "windows-x64", " Mac-ARM64 " becomes
    /// "mac-arm64", and an unlisted value such as "FreeBSD" passes through as "freebsd".
    /// </summary>
    public const string Default = WindowsX64;

    /// <summary>The platform as it is stored: absent, blank or untrimmed input all mean <see cref="Default"/>.</summary>
    public static string Of(string? platform) =>
        string.IsNullOrWhiteSpace(platform) ? Default : platform.Trim().ToLowerInvariant();
}

/// <summary>The serializer options shared by both daemons, so a body round-trips byte for byte on either side.</summary>
public static class ReportJson
{
    /// <summary>
    /// Case-insensitive, camelCase, enums spelled the way the file format does ("zoom", not 2), and null fields dropped.
    /// The dropping is what makes the bodies additive: an older build neither writes a field it does not know nor
    /// chokes on one a newer build adds.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions Options { get; } = Create();

    private static System.Text.Json.JsonSerializerOptions Create()
    {
        // The Web defaults supply camelCase property names and case-insensitive property matching
        // on read.
        var options = new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };
        // Enums are written as camelCase names. Because integer values are allowed, a body that
        // carries a number for an enum still deserializes.
        options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(
            System.Text.Json.JsonNamingPolicy.CamelCase, allowIntegerValues: true));
        // Freezing the shared static instance makes any later attempt to add a converter or change
        // a setting throw. The default resolver is filled in first, so the options are usable
        // immediately.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}

/// <summary>
/// The single envelope every diagnostic report uses.
/// Kind selects the DTO; the envelope, serializer and signature do not change between them.
/// </summary>
/// <remarks>
/// Built by <see cref="Create{T}"/> and read back with <see cref="ReadBody{T}"/>.
/// </remarks>
public sealed record ReportEnvelope(
    string Kind,
    string Side,
    string Version,
    DateTimeOffset At,
    string InstallId,
    string? DeviceId,
    string? SessionId,
    string? Signature,
    string? Title,
    System.Text.Json.JsonElement Body,
    string? Platform = null)
{
    /// <summary>The wire ceiling for <see cref="Version"/>, shared so the client's validator and the server cannot disagree.</summary>
    public const int MaxVersionLength = 64;
    /// <summary>The wire ceiling for the identifiers.</summary>
    public const int MaxIdLength = 128;
    /// <summary>The wire ceiling for <see cref="Title"/>.</summary>
    public const int MaxTitleLength = 200;
    /// <summary>The wire ceiling for <see cref="Platform"/>.</summary>
    public const int MaxPlatformLength = 32;

    /// <summary>Serializes a body into an envelope. Signing happens later, in the client, which holds the secret.</summary>
    public static ReportEnvelope Create<T>(
        string kind, string side, string version, DateTimeOffset at, string installId, string? title,
        T body, string? deviceId = null, string? sessionId = null, string? signature = null,
        string? platform = null)
        where T : class
    {
        // Rejects a null body before serializing, so an envelope never carries a null-valued Body
        // from this path.
        ArgumentNullException.ThrowIfNull(body);
        // The constructor takes its arguments in a different order from Create: deviceId,
        // sessionId and signature come before title. Keep that mapping in mind when adding a
        // parameter. Create itself checks neither the kind and side nor the Max* lengths.
        return new ReportEnvelope(kind, side, version, at, installId, deviceId, sessionId, signature, title,
            System.Text.Json.JsonSerializer.SerializeToElement(body, ReportJson.Options), platform);
    }

    /// <summary>The body as its DTO, or null if it is missing or of an unexpected shape.</summary>
    public T? ReadBody<T>()
        where T : class
    {
        try
        {
            // A default (undefined) element, a JSON null, an array or a scalar returns null
            // without calling the deserializer, so only an object ever reaches the DTO.
            return Body.ValueKind != System.Text.Json.JsonValueKind.Object
                ? null
                : System.Text.Json.JsonSerializer.Deserialize<T>(Body, ReportJson.Options);
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JsonException is caught, for example a string where the DTO expects a number.
            // Any other exception from the deserializer propagates to the caller.
            return null;
        }
    }

    /// <summary>A short description that leaves out the ids, the signature and the body.</summary>
    public override string ToString() =>
        $"{nameof(ReportEnvelope)} {{ Kind = {Kind}, Side = {Side}, Version = {Version}, Title = {Title} }}";
}

/// <summary>
/// Where the machine stood when the report was written: the place to start when "it's slow" turns out to be
/// which machine, which GPU and what else was running.
/// </summary>
/// <remarks>
/// Taken once per process, off the hot path: monitor geometry and the loaded GPUs do not change mid-session, and
/// polling them per second would spend the measurement it is meant to enable.
/// </remarks>
public sealed record EnvironmentReport(
    string Os,
    string Architecture,
    string Runtime,
    int Processors,
    long MemoryMb,
    IReadOnlyList<string> GraphicsCards,
    IReadOnlyList<MonitorReport> Monitors,
    bool Elevated,
    string Culture,
    string TimeZone,
    IReadOnlyList<string> Notes);
