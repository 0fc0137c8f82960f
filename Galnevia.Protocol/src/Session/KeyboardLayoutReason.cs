/*
 * One-byte keyboard layout reason codes: None at 0 and ten others numbered 1 to 10.
 */
namespace Galnevia.Protocol.Session;

public enum KeyboardLayoutReason : byte
{
    None = 0,
    InvalidTable = 1,
    TooManyLayouts = 2,
    InstallFailed = 3,
    ActivateFailed = 4,
    SecureDesktop = 5,
    UnknownLanguage = 6,
    NoLayoutOfLanguage = 7,
    ServiceUnavailable = 8,
    Unsupported = 9,
    Busy = 10
}
