/*
 * Reads and writes a host's enrollment as JSON in host.json, and carries operator options that
 * narrow or adjust compiled tunnel, device and session settings. Load checks the file's size,
 * deserializes it with shared serializer options, validates the required fields and the server
 * address, and fills in empty options. Save validates first, then writes a temporary file beside
 * host.json and moves it over the old one. Each ApplyTo takes a compiled settings record and
 * returns a copy with the options' range-checked values applied. All failures a caller should
 * report surface as HostConfigException carrying the file's path.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnevia.Host.Runtime;

/// <summary>
/// Optional operator settings. Every field is nullable; null means "do not override" so a configuration file need only state what
/// differs from the compiled defaults and an older file keeps working when a setting is added.
/// </summary>
public sealed record HostConfigOptions
{
    /// <summary>Preferred video encoder; null keeps the default.</summary>
    public string? Encoder { get; init; }

    /// <summary>Seconds an open challenge waits for an answer between frames; null keeps the built-in value.</summary>
    public int? ChallengeIdleSeconds { get; init; }

    /// <summary>Seconds an open challenge may live in total; null keeps the built-in value.</summary>
    public int? ChallengeMaxSeconds { get; init; }

    /// <summary>The device redirector's services, each of which can also be switched off alone.</summary>
    public HostDeviceOptions? Devices { get; init; }

    /// <summary>The tunnel services' switches and limit.</summary>
    public HostTunnelOptions? Tunnels { get; init; }

    /// <summary>The monitor diagnostic's settings.</summary>
    public HostDiagnosticsOptions? Diagnostics { get; init; }

    /// <summary>Whether a client is refused until a person at the console presses Accept.</summary>
    public bool? Placard { get; init; }

    /// <summary>Whether a client that names no person may connect and take the desktop: the Open Mode session. On by default.</summary>
    public bool? OpenMode { get; init; }

    /// <summary>Whether an Open Mode session always locks.</summary>
    public bool? OpenModeAlwaysLocks { get; init; }

    /// <summary>Whether an open session's clipboard is carried. On by default.</summary>
    public bool? Clipboard { get; init; }

    /// <summary>Whether the console's CapsLock, NumLock and ScrollLock are mirrored into an open session's viewer, so its keyboard agrees.</summary>
    public bool? SyncLockKeys { get; init; }

    /// <summary>Whether an operator may sign in to Windows from the controller. On by default.</summary>
    public bool? WindowsSignIn { get; init; }

    /// <summary>Whether SSH by number is permitted. On by default.</summary>
    public bool? SshByNumber { get; init; }

    /// <summary>Whether trust is offered. On by default.</summary>
    public bool? Trust { get; init; }

    /// <summary>Whether the tunnel's administrators are asked. Off by default.</summary>
    public bool? SshByNumberAdmins { get; init; }

    /// <summary>Whether Open Mode sessions are allowed; on unless the configuration switches it off.</summary>
    public bool OpenModeEnabled => OpenMode ?? true;

    /// <summary>Whether the open session's clipboard is carried in either direction; on unless the configuration switches it off.</summary>
    public bool ClipboardEnabled => Clipboard ?? true;

    /// <summary>Whether signing the desktop in from the controller is permitted; on unless the configuration switches it off.</summary>
    public bool WindowsSignInEnabled => WindowsSignIn ?? true;

    /// <summary>Whether SSH by number is permitted; on unless the configuration switches it off.</summary>
    public bool SshByNumberEnabled => SshByNumber ?? true;

    /// <summary>Whether trust is offered; on unless the configuration switches it off.</summary>
    public bool TrustEnabled => Trust ?? true;

    /// <summary>Whether the tunnel's administrators are asked; off unless the configuration switches it on.</summary>
    public bool SshByNumberAdminsEnabled => SshByNumberAdmins ?? false;

    /// <summary>Whether the monitor diagnostic is shown at all; on unless the configuration switches it off.</summary>
    public bool DiagnosticsEnabled => Diagnostics?.Enabled ?? true;

    /// <summary>Applies the options to a set of tunnel settings: the compiled services are the ceiling and these the switches within it.</summary>
    public Tunnels.TunnelServiceOptions ApplyTo(Tunnels.TunnelServiceOptions tunnels)
    {
        ArgumentNullException.ThrowIfNull(tunnels);
        // With no tunnel section, a fresh HostTunnelOptions is used, so that type's own property
        // defaults decide the switches.
        var overrides = Tunnels ?? new HostTunnelOptions();

        // Range is checked before anything is applied, so an out-of-range limit such as 0 or 300
        // rejects the whole call instead of being clamped.
        if (overrides.MaxTunnels is { } max && (max < 1 || max > 256))
            throw new HostConfigException("The tunnel limit in the tunnel options must be between 1 and 256.");

        // Enabled can only be switched off here, while AllowAddresses is on if either side has it
        // on. MaxTunnels takes the smaller value: configured 8 with compiled 16 gives 8, and
        // configured 32 with compiled 16 stays 16.
        return tunnels with
        {
            Enabled = tunnels.Enabled && overrides.Enabled,
            AllowAddresses = tunnels.AllowAddresses || overrides.AllowAddresses,
            AskedAdmins = SshByNumberAdminsEnabled,
            MaxTunnels = overrides.MaxTunnels is { } configured ? Math.Min(configured, tunnels.MaxTunnels) : tunnels.MaxTunnels
        };
    }

    /// <summary>Applies the options to a set of device redirector settings: the compiled services are the ceiling and these the switches within it.</summary>
    public Devices.DeviceRedirectorOptions ApplyTo(Devices.DeviceRedirectorOptions devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // With no device section, a fresh HostDeviceOptions is used, so its property defaults
        // decide each switch.
        var overrides = Devices ?? new HostDeviceOptions();

        // The bounds also keep the later KiB-to-byte product small: 65536 * 1024 is 67108864, well
        // inside int.
        if (overrides.PrintRateKiBps is { } rate && (rate < 16 || rate > 65536))
            throw new HostConfigException("The print rate in the device options must be between 16 and 65536 KiB per second.");

        if (overrides.MaxPrinters is { } printers && (printers < 1 || printers > 4))
            throw new HostConfigException("The printer limit in the device options must be between 1 and 4.");

        // Rejects any cable value that is not one of the enum's declared members.
        if (!Enum.IsDefined(overrides.MicrophoneCable))
            throw new HostConfigException("The microphone cable in the device options must be auto, galnevia, vb-cable or steam.");

        // Each service stays on only if both the compiled settings and the options allow it. A
        // print rate of 16 KiB becomes 16384 bytes per second, and the printer count is capped by
        // the compiled maximum.
        return devices with
        {
            MicrophoneEnabled = devices.MicrophoneEnabled && overrides.Microphone,
            CameraEnabled = devices.CameraEnabled && overrides.Camera,
            SpeakerEnabled = devices.SpeakerEnabled && overrides.Speaker,
            PrintersEnabled = devices.PrintersEnabled && overrides.Printers,
            PrintRateBytesPerSecond = overrides.PrintRateKiBps is { } kilobytes ? kilobytes * 1024 : devices.PrintRateBytesPerSecond,
            MaxPrinters = overrides.MaxPrinters is { } configured ? Math.Min(configured, devices.MaxPrinters) : devices.MaxPrinters,
            ClientMayCloseCablePrograms = devices.ClientMayCloseCablePrograms && overrides.ClientMayCloseCablePrograms
        };
    }

    /// <summary>Applies the options to a set of session settings.</summary>
    public Core.HostSessionOptions ApplyTo(Core.HostSessionOptions session)
    {
        // Unlike the other two ApplyTo methods, a set value here replaces the session's value in
        // either direction rather than only switching it off.
        ArgumentNullException.ThrowIfNull(session);

        if (Placard is { } placard && placard != session.Placard)
            session = session with { Placard = placard };

        if (OpenModeAlwaysLocks is { } alwaysLocks && alwaysLocks != session.OpenAlwaysLocks)
            session = session with { OpenAlwaysLocks = alwaysLocks };

        // When neither challenge time is set, the range check below is skipped entirely.
        if (ChallengeIdleSeconds is null && ChallengeMaxSeconds is null)
            return session;

        // Both values are checked before either is applied, so one bad time rejects the pair.
        foreach (var configured in new int?[] { ChallengeIdleSeconds, ChallengeMaxSeconds })
        {
            if (configured is { } seconds && (seconds < 1 || seconds > 3600))
                throw new HostConfigException("The challenge times in the options must be between 1 and 3600 seconds.");
        }

        var idleTimeout = ChallengeIdleSeconds is { } idleSeconds ? TimeSpan.FromSeconds(idleSeconds) : session.ChallengeIdleTimeout;
        var maxTimeout = ChallengeMaxSeconds is { } maxSeconds ? TimeSpan.FromSeconds(maxSeconds) : session.ChallengeMaxDuration;
        // The total duration is never allowed below the idle timeout. With idle 60 and max 30,
        // both end up 60 seconds. An unset value keeps the session's own, which also takes part in
        // this comparison.
        return session with { ChallengeIdleTimeout = idleTimeout, ChallengeMaxDuration = maxTimeout < idleTimeout ? idleTimeout : maxTimeout };
    }
}

/// <summary>
/// The saved state of an enrolled host: where its server lives, its enrollment identity and the rest of its per-host configuration.
/// </summary>
public sealed record HostConfig
{
    /// <summary>The file, inside the data directory, holding the enrollment (host.json).</summary>
    public const string FileName = "host.json";

    /// <summary>The file holding the private half of the enrollment identity, beside host.json (identity.key).</summary>
    public const string IdentityKeyFileName = "identity.key";

    /// <summary>
    /// Size limit in bytes (64 KiB), compared with FileInfo.Length before the file is read.
    /// </summary>
    private const int MaxFileSize = 65536;

    /// <summary>
    /// Shared by Load and Save so that property names agree. The Web defaults write camelCase names
    /// such as serverUrl and match them case-insensitively on read. Null options are left out of
    /// the file, so unset overrides stay absent, and a repeated property makes deserialization
    /// throw.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        AllowDuplicateProperties = false
    };

    /// <summary>Where the server is, for example http://10.0.0.5:5080 or https://host.example:5443.</summary>
    public required string ServerUrl { get; init; }

    /// <summary>The server's own name for this host.</summary>
    public required string DeviceId { get; init; }

    /// <summary>The host's own half of the pairing, sent with the device id.</summary>
    public required string DeviceSecret { get; init; }

    /// <summary>The human name given when the host was enrolled.</summary>
    public required string DeviceName { get; init; }

    /// <summary>Optional operator settings; absent both in the file and nothing overridden means the compiled defaults.</summary>
    public HostConfigOptions Options { get; init; } = new();

    /// <summary>Where the enrollment lives inside the resolved data directory.</summary>
    public static string GetPath(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    /// <summary>Where the enrollment identity's private key lives inside the resolved data directory.</summary>
    public static string GetIdentityKeyPath(string dataDirectory) => Path.Combine(dataDirectory, IdentityKeyFileName);

    /// <summary>Whether an enrollment exists, without raising anything.</summary>
    public static bool Exists(string dataDirectory) => File.Exists(GetPath(dataDirectory));

    /// <summary>Reads the enrollment; unknown layouts and missing fields are rejected rather than guessed at.</summary>
    public static HostConfig Load(string dataDirectory)
    {
        // A null or empty directory is a caller error and raises ArgumentException, not
        // HostConfigException.
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        var path = GetPath(dataDirectory);

        HostConfig? config;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                throw new HostConfigException($"'{path}' does not exist. Enroll the device first.");
            // Checked before reading, so an oversized file is never loaded into memory.
            if (info.Length > MaxFileSize)
                throw new HostConfigException($"'{path}' is too large to be a host configuration.");

            // A missing required property or a duplicate key throws JsonException here, which the
            // catch below turns into HostConfigException.
            config = JsonSerializer.Deserialize<HostConfig>(File.ReadAllBytes(path), Json);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only the listed exception types are wrapped with the path. Any other exception
            // propagates unchanged.
            throw new HostConfigException($"'{path}' could not be read: {exception.Message}", exception);
        }

        // A file containing just the JSON literal null deserializes to null.
        if (config is null)
            throw new HostConfigException($"'{path}' is empty.");

        config.Validate(path);
        // An explicit "options": null in the file deserializes to null despite the initializer, so
        // empty options are put back before callers see the object.
        return config with { Options = config.Options ?? new HostConfigOptions() };
    }

    /// <summary>Writes the enrollment, creating the data directory if needed; the file is rewritten whole, replaced rather than edited.</summary>
    public void Save(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        var path = GetPath(dataDirectory);
        // Validating first means an incomplete enrollment or a bad address never reaches the disk.
        Validate(path);

        // Written beside the final name and moved into place, so a reader never sees half a file.
        var temporary = path + "." + Path.GetRandomFileName() + ".tmp";
        try
        {
            // Creating the directory is a no-op when it already exists.
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(this, Json));
            // The temporary file sits in the same directory as the target, and overwrite lets the
            // move replace an existing host.json.
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Cleanup failures are swallowed so they cannot hide the original error. The temporary
            // file may not exist yet if the failure came earlier.
            TryDelete(temporary);
            throw new HostConfigException($"'{path}' could not be written: {exception.Message}", exception);
        }
    }

    /// <summary>Accepts the same addresses the rest of the system does: an absolute http or https address.</summary>
    public static Uri ParseServerUrl(string serverUrl)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new HostConfigException($"'{serverUrl}' is not an http or https address.");

        return uri;
    }

    /// <summary>The enrollment secret never appears on a console or in a log; only where the host talks to is shown.</summary>
    public override string ToString() => $"{nameof(HostConfig)} {{ ServerUrl = {ServerUrl}, DeviceId = {DeviceId}, DeviceName = {DeviceName} }}";

    private void Validate(string path)
    {
        // Whitespace-only values count as missing, the same as absent or empty ones.
        if (string.IsNullOrWhiteSpace(ServerUrl) || string.IsNullOrWhiteSpace(DeviceId) || string.IsNullOrWhiteSpace(DeviceSecret) || string.IsNullOrWhiteSpace(DeviceName))
            throw new HostConfigException($"'{path}' must carry serverUrl, deviceId, deviceSecret and deviceName.");

        try
        {
            ParseServerUrl(ServerUrl);
        }
        catch (HostConfigException exception)
        {
            // Rethrown with the file's path in front, so the message says which file held the bad
            // address.
            throw new HostConfigException($"'{path}': {exception.Message}");
        }
    }

    /// <summary>
    /// Deleting a file that does not exist does not throw, so this is safe to call whether or not
    /// the temporary file was written.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
