/*
 * Holds the client's view of redirected devices: which local programs hold a device, what each
 * said when asked to let go, and which devices a session offers. From turns protocol occupant
 * parameters into an immutable DeviceOccupants, keeping the incoming order and capping each text
 * field. OccupyingProgram equality, and with it DeviceOccupants equality and hashing, comes from
 * record value equality, so two snapshots with the same content compare equal.
 * DeviceRedirectionOptions carries the offered devices and printer limits, and Validate must be
 * called before they are used.
 */
using Galnevia.Client.Core;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices;

/// <summary>
/// One program that holds the device. The names and images describe the
/// local paths of the real program. Empty fields contain no printable text.
/// </summary>
/// <param name="CanClose">The standard close request is accepted.</param>
/// <param name="CanEnd">The forced close request is accepted.</param>
/// <param name="ProcessId">The local process identifier. Zero when none is available.</param>
/// <param name="Image">The local program path.</param>
/// <param name="Name">The local program title.</param>
public sealed record OccupyingProgram(
    uint Token,
    bool CanClose,
    bool CanEnd,
    uint ProcessId,
    string Image,
    string Name)
{
    /// <summary>`Name` when the program has one, otherwise its readable program name.</summary>
    public string Title => DeviceText.HasVisibleText(Name) ? Name : ReadableImage;

    /// <summary>`Image` when it has visible text, otherwise empty.</summary>
    public string ReadableImage => DeviceText.HasVisibleText(Image) ? Image : string.Empty;
}

/// <summary>
/// Every program that holds a device, in a stable order.
/// </summary>
/// <param name="Programs">Must not be null. Each program keeps its own token.</param>
public sealed record DeviceOccupants(
    string Resource,
    IReadOnlyList<OccupyingProgram> Programs)
{
    /// <summary>A service that answered without naming the device or who has it.</summary>
    public static DeviceOccupants Unnamed { get; } = new(
        string.Empty,
        Array.Empty<OccupyingProgram>());

    /// <summary>The first program with a token, or null.</summary>
    public OccupyingProgram? Find(uint token)
        => token == 0 ? null : Programs.FirstOrDefault(program => program.Token == token);

    /// <summary>Compares the device name and the list in order.</summary>
    public bool Equals(DeviceOccupants? other)
        => other is not null
           && Resource == other.Resource
           && Programs.SequenceEqual(other.Programs);

    /// <summary>Combines the name with every program.</summary>
    public override int GetHashCode()
    {
        // Kept in step with Equals: programs are added in list order and HashCode is
        // order-sensitive, so the same programs in another order usually hash differently, just as
        // SequenceEqual treats them as unequal.
        var hash = new HashCode();
        hash.Add(Resource);
        foreach (var program in Programs)
        {
            // Each program hashes by record value, so equal program records from separate
            // snapshots add the same value.
            hash.Add(program);
        }

        return hash.ToHashCode();
    }

    /// <summary>Keeps at most 64 text letters of the name.</summary>
    internal static DeviceOccupants From(
        DeviceOccupantsParameters parameters)
    {
        // The device name and the image are capped at 64 and the name at 96, so Title's fallback
        // to the image can show at most 64 letters.
        var resource = DeviceText.Field(parameters.Resource, 64);
        var programs = new List<OccupyingProgram>();
        // Select keeps the protocol's occupant order, which is the stable order that Programs and
        // Equals rely on.
        programs.AddRange(parameters.Occupants.Select(
            occupant => new OccupyingProgram(
                occupant.Token,
                occupant.CanBeClosed,
                occupant.CanBeEnded,
                occupant.ProcessId,
                DeviceText.Field(occupant.Image, 64),
                DeviceText.Field(occupant.Name, 96))));
        // The list is wrapped so callers get it only through IReadOnlyList.
        return new DeviceOccupants(resource, new System.Collections.ObjectModel.ReadOnlyCollection<OccupyingProgram>(programs));
    }
}

/// <summary>
/// What one program said when asked to let go.
/// </summary>
/// <param name="RedirectId">The requested device. Comes from the answer.</param>
/// <param name="Program">The current program. Its token is the token that was asked.</param>
/// <param name="Force">True when the forced close was requested.</param>
/// <param name="Status">The reported answer, or null when no answer arrived.</param>
/// <param name="Detail">Protocol's technical reason code.</param>
/// <param name="Text">The program's reason.</param>
public sealed record DeviceOccupantResult(
    byte RedirectId,
    OccupyingProgram Program,
    bool Force,
    DeviceOccupantCloseStatus? Status,
    DeviceFailureCode Detail,
    string Text)
{
    /// <summary>The answering program's token.</summary>
    public uint Token => Program.Token;
}

/// <summary>
/// Everything needed to send one asynchronous request. No public interface.
/// </summary>
/// <param name="DeadlineMicros">Monotonic deadline, 0 for none.</param>
internal sealed record OccupantRequest(
    OccupyingProgram Program,
    bool Force,
    long DeadlineMicros);

/// <summary>
/// The devices a session offers.
/// </summary>
public sealed record DeviceRedirectionOptions
{
    public DeviceRedirectionOptions()
    {
        // Starts as an empty list so options built without printers pass Validate and HasDevices
        // counts zero printers; an initializer can still set null, which Validate rejects.
        Printers = [];
    }

    /// <summary>Largest printer job in bytes by default: 256 MiB.</summary>
    public const long DefaultMaxDocumentBytes = 256L * 1024 * 1024;

    /// <summary>Most copies the local service accepts by default.</summary>
    public const int DefaultMaxCopies = 99;

    /// <summary>Job starts accepted for one printer in one minute.</summary>
    public const int DefaultMaxJobsPerMinute = 10;

    internal const int MaxPrinters = 252;

    /// <summary>The microphone, or null.</summary>
    public IMicrophoneDevice? Microphone { get; init; }

    /// <summary>The camera, or null.</summary>
    public ICameraDevice? Camera { get; init; }

    /// <summary>The speaker, or null.</summary>
    public ISpeakerDevice? Speaker { get; init; }

    /// <summary>Every printer. Must not be null and must not contain a null. Order is list order.</summary>
    public IReadOnlyList<IPrinterDevice> Printers { get; init; }

    /// <summary>Policy limit. Larger jobs end with <see cref="DeviceFailureCode.TooLarge"/>. Must be at least 1.</summary>
    public long MaxDocumentBytes { get; init; } = DefaultMaxDocumentBytes;

    /// <summary>1 to 9999.</summary>
    public int MaxCopies { get; init; } = DefaultMaxCopies;

    /// <summary>Job starts accepted for one printer in one minute.</summary>
    public int MaxJobsPerMinute { get; init; } = DefaultMaxJobsPerMinute;

    /// <summary>Directory for remote spooled jobs, or null for the system temporary directory.</summary>
    public string? SpoolDirectory { get; init; }

    /// <summary>True when at least one device is offered.</summary>
    public bool HasDevices => Microphone is not null || Camera is not null
                              || Speaker is not null || Printers.Count > 0;

    /// <summary>
    /// Rejects what no session could use: too many printers, a printer that isn't there,
    /// or a limit out of range.
    /// </summary>
    /// <exception cref="ArgumentNullException">The list is null.</exception>
    /// <exception cref="ArgumentException">A printer is missing or a limit is out of range.</exception>
    internal void Validate()
    {
        // This runs first, so a null list gives ArgumentNullException rather than a failure inside
        // Count or Any.
        ArgumentNullException.ThrowIfNull(Printers);
        // The count is checked before the entries, so 253 printers that include a null report the
        // count; exactly 252 passes.
        if (Printers.Count > MaxPrinters)
        {
            throw new ArgumentException(
                $"A session offers at most {MaxPrinters} printers.", nameof(Printers));
        }

        // Any stops at the first null, so a list of valid printers is walked once in full.
        if (Printers.Any(printer => printer is null))
        {
            throw new ArgumentException("The list of printers has an empty place.", nameof(Printers));
        }

        // The default is 256 × 1024 × 1024 = 268,435,456 bytes; zero or a negative limit is
        // rejected.
        if (MaxDocumentBytes < 1)
        {
            throw new ArgumentException(
                "The largest document is at least one byte.", nameof(MaxDocumentBytes));
        }

        // Both ends are inclusive: 1 and 9999 pass, 0 and 10000 throw, and the default of 99
        // passes.
        if (MaxCopies is < 1 or > 9999)
        {
            throw new ArgumentException(
                "The most copies is 1 to 9999.",
                nameof(MaxCopies));
        }

        // Only a lower bound is checked here, so any positive rate passes, and the default of 10
        // needs no change.
        if (MaxJobsPerMinute < 1)
        {
            // Like the other checks, this names the failing property as the exception's parameter
            // name, and the first failing check is the only one reported.
            throw new ArgumentException(
                "At least one job a minute must be allowed.", nameof(MaxJobsPerMinute));
        }
    }
}
