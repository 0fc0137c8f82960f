/*
 * Failure kinds for a pairing proof; None comes first, so it is the default value.
 */
namespace Galnevia.Client.ThisPc;

internal enum PairProofFailure
{
    None,
    NotGiven,
    SignedOut,
    Unreachable,
    Refused
}
