namespace Galnevia.Protocol.Session;

/// <summary>
/// Device failure codes stored as a 16-bit number, not a byte. They run from None at 0 to Occupied
/// at 11.
/// </summary>
public enum DeviceFailureCode : ushort
{
    None = 0,
    DisabledByPolicy = 1,
    UnsupportedSystem = 2,
    ComponentMissing = 3,
    AccessDenied = 4,
    ServiceUnavailable = 5,
    LimitReached = 6,
    MalformedParameters = 7,
    NoSuchDevice = 8,
    Busy = 9,
    InternalError = 10,
    Occupied = 11,
}
