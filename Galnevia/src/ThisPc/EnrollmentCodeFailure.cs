/*
 * Failure kinds for an enrollment code; None comes first, so it is the default value.
 */
namespace Galnevia.Client.ThisPc;

internal enum EnrollmentCodeFailure
{
    None,
    ServerTooOld,
    SignedOut,
    TooManyRequests,
    Unreachable,
    Refused
}
