/*
 * Causes a decode delay can be put down to, with NotClear when none fits.
 */
namespace Galnevia.Client.Core;

internal enum DecodeLagCause
{
    SlowCall,

    SlowWindows,

    SlowerDecoder,

    NetworkBurst,

    CatchingUp,

    NotClear,
}
