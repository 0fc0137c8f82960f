namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Who is using a resource right now (DESIGN §14.4, §15.1).
/// </summary>
public sealed record DeviceOccupancy(
    string Resource,
    IReadOnlyList<OccupantProgram> Programs,
    IReadOnlyList<string> OtherReasons);
