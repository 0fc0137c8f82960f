/*
 * Checks an unpacked virtual display driver package on disk and, if every check passes, returns an
 * object for it. Load resolves the directory and reads manifest.json into a ManifestDocument, then
 * narrows it to a Manifest. It checks the manifest properties against the constants and pins, then
 * reads each required file through ReadFile, which compares its size and SHA-256 with both its
 * manifest entry and its pinned hash. The certificate bytes are then parsed, matched to the pinned
 * thumbprint and used to check the catalogue's signature. Every failure is an
 * InvalidOperationException made by Invalid, and only the certificate bytes are kept afterwards.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>
/// The virtual-display driver package unpacked on disk, the pinned contents of
/// its manifest, and the cross-checks between the two.
///
/// Four files come out of it, every one loaded whole so the hash that is pinned is the
/// hash we hand around: SudoVDA.dll, SudoVDA.inf, sudovda.cat and sudovda.cer. The hash
/// of each is checked against both the manifest and the pins. The certificate is then
/// checked against the pinned thumbprint, and the catalogue is checked to be signed by it.
/// </summary>
public sealed class VirtualDisplayPackage
{
    /// <summary>The hardware id the manifest must name for the virtual display.</summary>
    public const string HardwareId = @"root\sudomaker\sudovda";

    /// <summary>The device class of the virtual display.</summary>
    public static readonly Guid ClassGuid = new("4D36E968-E325-11CE-BFC1-08002BE10318");

    /// <summary>The DeviceSetup class name.</summary>
    public const string ClassName = "Display";

    /// <summary>The certificate the bytes this package takes are signed with.</summary>
    public const string CertificateThumbprint = "3C918FC73525AD8B1521B6DB26B71F694277CC49";

    /// <summary>
    /// Each name is joined to Location with Path.Combine and matched against manifest paths without
    /// regard to case.
    /// </summary>
    public const string DriverFileName = "SudoVDA.dll";
    public const string InfFileName = "SudoVDA.inf";
    public const string CatalogFileName = "sudovda.cat";
    public const string CertificateFileName = "sudovda.cer";
    public const string ManifestFileName = "manifest.json";

    /// <summary>
    /// The largest file this package reads into memory: 16 MiB.
    /// </summary>
    private const long MaxFileSize = 16L * 1024 * 1024;

    /// <summary>
    /// This is the order ReadFile visits them in, and Load later indexes the results by the
    /// catalogue and certificate names, so both must stay in this list.
    /// </summary>
    private static readonly string[] RequiredFiles =
        [DriverFileName, InfFileName, CatalogFileName, CertificateFileName];

    /// <summary>
    /// Case-insensitive binding lets a manifest spell properties as "files" or "Files" and still
    /// fill the same record member.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The bytes of the package's signing certificate.
    /// </summary>
    private readonly byte[] _certificate;

    /// <summary>
    /// Only Load calls this, after every check has passed, so an instance always describes a
    /// package that was verified when it was loaded.
    /// </summary>
    private VirtualDisplayPackage(string location, string name, string version, string driverVersion,
        byte[] certificate)
    {
        Location = location;
        Name = name;
        Version = version;
        DriverVersion = driverVersion;
        _certificate = certificate;
    }

    /// <summary>Where the package was unpacked, as a full path.</summary>
    public string Location { get; }

    /// <summary>The full path of the package's inf.</summary>
    public string InfPath => Path.Combine(Location, InfFileName);

    /// <summary>The display name given in the manifest.</summary>
    public string Name { get; }

    /// <summary>The release of the package the manifest gives.</summary>
    public string Version { get; }

    /// <summary>
    /// The driver version the manifest gives.
    /// </summary>
    public string DriverVersion { get; }

    /// <summary>
    /// Loads and pins a package already unpacked into <paramref name="directory"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The directory is not there, the manifest is missing or says something against the
    /// pins, a file listed in it is absent from disk or hashed to other bytes, the
    /// certificate is not the pinned one, or the catalogue is not signed by it.
    /// </exception>
    public static VirtualDisplayPackage Load(string directory)
        => Load(directory, PackagePins.Pinned);

    /// <summary>
    /// Takes the pins as a parameter so that other pin sets can be passed in; the public overload
    /// always passes PackagePins.Pinned.
    /// </summary>
    internal static VirtualDisplayPackage Load(string directory, PackagePins pins)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentNullException.ThrowIfNull(pins);

        string location;
        try
        {
            // Resolving to a full path up front means every later message and the stored Location
            // name the same absolute directory.
            location = Path.GetFullPath(directory);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw Invalid($"'{directory}' is not a directory name Windows accepts: {ex.Message}", ex);
        }

        if (!Directory.Exists(location))
        {
            throw Invalid($"The driver package directory '{location}' does not exist.");
        }

        // The manifest properties are checked before any file is opened, so a package for another
        // device or class fails without hashing anything.
        var manifest = ReadManifest(location);
        CheckProperties(manifest.Properties, pins);

        // Keyed without regard to case, so later lookups such as bytes[CatalogFileName] find the
        // entry whatever case the constants use.
        var bytes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in RequiredFiles)
        {
            bytes[name] = ReadFile(location, name, manifest, pins);
        }

        X509Certificate2 certificate;
        try
        {
            // The bytes loaded here are the same bytes that were hashed and pinned, so the
            // certificate checked is exactly the file that was verified.
            certificate = X509CertificateLoader.LoadCertificate(bytes[CertificateFileName]);
        }
        catch (CryptographicException ex)
        {
            throw Invalid($"{CertificateFileName} of the driver package is not a certificate: {ex.Message}", ex);
        }

        try
        {
            if (!Same(certificate.Thumbprint, pins.CertificateThumbprint))
            {
                throw Invalid(
                    $"{CertificateFileName} of the driver package has the thumbprint {certificate.Thumbprint}, " +
                    $"not the pinned {pins.CertificateThumbprint}.");
            }

            // CatalogSignature.Check returns null when the catalogue passes and a text describing
            // the problem otherwise; that text goes into the exception.
            var signatureProblem = CatalogSignature.Check(bytes[CatalogFileName], certificate);
            if (signatureProblem is not null)
            {
                throw Invalid(
                    $"{CatalogFileName} of the driver package is not signed by {CertificateFileName} " +
                    $"({certificate.Thumbprint}): {signatureProblem}.");
            }
        }
        finally
        {
            // Runs whether the checks pass or throw; the returned package keeps the raw bytes, not
            // this certificate object.
            certificate.Dispose();
        }

        // A missing Name or Version becomes an empty string, while DriverVersion was already
        // checked to be non-blank by CheckProperties.
        return new VirtualDisplayPackage(
            location,
            manifest.Name ?? string.Empty,
            manifest.Version ?? string.Empty,
            manifest.DriverVersion,
            bytes[CertificateFileName]);
    }

    /// <summary>
    /// Each call parses a fresh certificate from the stored bytes, so the caller owns the result
    /// and must dispose it.
    /// </summary>
    public X509Certificate2 LoadCertificate() =>
        X509CertificateLoader.LoadCertificate(_certificate);

    /// <summary>
    /// The narrowed form of ManifestDocument, built only after ReadManifest has checked that Files
    /// is non-empty and Properties is present.
    /// </summary>
    private sealed record Manifest(
        string? Name,
        string? Version,
        List<ManifestEntry> Files,
        ManifestProperties Properties)
    {
        /// <summary>
        /// The null case cannot arise once CheckProperties has passed, but it still maps null to an
        /// empty string.
        /// </summary>
        public string DriverVersion => Properties.DriverVersion ?? string.Empty;
    }

    internal sealed record ManifestDocument(
        string? Name,
        string? Version,
        List<ManifestEntry> Files,
        ManifestProperties Properties);

    /// <summary>
    /// Every member is nullable because the JSON may leave any of them out; ReadFile rejects an
    /// entry with no size or a mismatching hash.
    /// </summary>
    internal sealed record ManifestEntry(string? Path, long? Size, string? Sha256);

    internal sealed record ManifestProperties(
        string? HardwareId,
        string? ClassGuid,
        string? CertificateThumbprint,
        string? DriverVersion);

    private static Manifest ReadManifest(string location)
    {
        var path = Path.Combine(location, ManifestFileName);
        if (!File.Exists(path))
        {
            throw Invalid($"The driver package in '{location}' has no {ManifestFileName}.");
        }

        ManifestDocument? document;
        try
        {
            // Reads the whole manifest at once; a file whose JSON is the literal null deserializes
            // to null and is caught below.
            document = JsonSerializer.Deserialize<ManifestDocument>(File.ReadAllBytes(path), ManifestOptions);
        }
        catch (JsonException ex)
        {
            throw Invalid($"{ManifestFileName} of the driver package is not valid: {ex.Message}", ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Invalid($"{ManifestFileName} of the driver package cannot be read: {ex.Message}", ex);
        }

        if (document is null)
        {
            throw Invalid($"{ManifestFileName} of the driver package is empty.");
        }

        // An absent "files" array binds as null, so both null and an empty list count as listing
        // nothing.
        var files = document.Files;
        if (files is null || files.Count == 0)
        {
            throw Invalid($"{ManifestFileName} of the driver package lists no files.");
        }

        var properties = document.Properties;
        if (properties is null)
        {
            throw Invalid($"{ManifestFileName} of the driver package has no properties.");
        }

        return new Manifest(document.Name, document.Version, files, properties);
    }

    private static void CheckProperties(ManifestProperties properties, PackagePins pins)
    {
        // The hardware id and class are checked against this class's constants, while the
        // thumbprint is checked against the pins passed in.
        if (!Same(properties.HardwareId, HardwareId))
        {
            throw Invalid(
                $"{ManifestFileName} says the package is for the hardware id " +
                $"'{properties.HardwareId ?? "(none)"}', not '{HardwareId}'.");
        }

        // Guid.TryParse returns false on null, and comparing values means any accepted format
        // matches, with or without braces and in either case.
        if (!Guid.TryParse(properties.ClassGuid, out var classGuid) || classGuid != ClassGuid)
        {
            throw Invalid(
                $"{ManifestFileName} says the package is for the device class " +
                $"'{properties.ClassGuid ?? "(none)"}', not '{ClassGuid:B}'.");
        }

        if (!Same(properties.CertificateThumbprint, pins.CertificateThumbprint))
        {
            throw Invalid(
                $"{ManifestFileName} says the package is signed with the certificate " +
                $"'{properties.CertificateThumbprint ?? "(none)"}', " +
                $"not '{pins.CertificateThumbprint}'.");
        }

        // A value of only spaces, such as "  ", counts as missing here.
        if (string.IsNullOrWhiteSpace(properties.DriverVersion))
        {
            throw Invalid($"{ManifestFileName} gives no driver version.");
        }
    }

    /// <summary>
    /// Checks run in order: a directory, then absence, then a reparse point, then no manifest
    /// entry, then the size cap, then size, then hash against the manifest, then hash against the
    /// pin. Only after all of them are the bytes returned.
    /// </summary>
    private static byte[] ReadFile(
        string location, string name, Manifest manifest, PackagePins pins)
    {
        var path = Path.Combine(location, name);
        var file = new FileInfo(path);

        // A folder carrying a driver file's name is not one.
        if (Directory.Exists(path))
        {
            throw Invalid($"{name} of the driver package is a directory, not a file.");
        }

        if (!file.Exists)
        {
            throw Invalid($"The driver package has no {name} (looked in '{location}').");
        }

        // A symbolic link or junction carries the ReparsePoint attribute, so the package's file
        // must be a plain file in the directory itself.
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw Invalid($"{name} of the driver package is a link, not a file.");
        }

        // Null entries are skipped, and if a name is listed twice the first matching entry is the
        // one checked.
        var entry = manifest.Files.FirstOrDefault(
                        entry => entry is not null && SamePath(entry.Path, name))
                    ?? throw Invalid($"{ManifestFileName} does not list {name}.");

        // Checked before reading, so a file of 16,777,217 bytes is rejected without being loaded.
        if (file.Length > MaxFileSize)
        {
            throw Invalid(
                $"{name} of the driver package is {file.Length} bytes, more than the " +
                $"{MaxFileSize} that are taken.");
        }

        // The on-disk length must equal the listed size exactly; for example, a listed 4096
        // against a 4095-byte file fails here.
        var size = entry.Size ?? throw Invalid($"{ManifestFileName} gives no size for {name}.");
        if (size != file.Length)
        {
            throw Invalid(
                $"{name} of the driver package is {file.Length} bytes, " +
                $"{ManifestFileName} says {size}.");
        }

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Invalid($"{name} of the driver package cannot be read: {ex.Message}", ex);
        }

        // The hex is lowercase, but Same ignores case, so an uppercase hash in the manifest or
        // pins still matches.
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (!Same(hash, entry.Sha256))
        {
            throw Invalid($"The SHA-256 of {name} is {hash}, {ManifestFileName} says " +
                          $"{entry.Sha256 ?? "nothing"}.");
        }

        // A file with no pinned hash fails the same way as a mismatch, and the message then says
        // the pin is missing.
        if (!pins.Sha256.TryGetValue(name, out var pinned) || !Same(hash, pinned))
        {
            throw Invalid($"{name} is not the file this setup was built for: its SHA-256 is {hash}, " +
                          $"the pinned one {pinned ?? "is missing"}.");
        }

        return bytes;
    }

    /// <summary>
    /// Trims both sides and ignores case; two nulls count as equal, while null against any string
    /// does not.
    /// </summary>
    private static bool Same(string? left, string? right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares a path as the manifest spells it, with either separator and an optional
    /// leading ".\", against the bare file name.
    /// </summary>
    private static bool SamePath(string? listed, string name)
    {
        // For example "./a.inf" becomes ".\a.inf", then loses its prefix and matches "a.inf"; a
        // path in a subfolder, such as "x/a.inf", never matches.
        var normal = listed?.Replace('/', '\\');
        if (normal is not null && normal.StartsWith(@".\", StringComparison.Ordinal))
        {
            normal = normal[2..];
        }

        return Same(normal, name);
    }

    /// <summary>
    /// Every failure in loading uses this exception type, so callers need to catch only one type,
    /// with any cause kept as the inner exception.
    /// </summary>
    private static InvalidOperationException Invalid(string message, Exception? inner = null)
        => new(message, inner);
}
