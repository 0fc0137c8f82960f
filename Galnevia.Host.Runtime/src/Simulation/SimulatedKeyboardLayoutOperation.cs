/*
 * Operations on a simulated keyboard layout, named for preparing, activating, restoring and
 * releasing it.
 */
namespace Galnevia.Host.Runtime.Simulation;

public enum SimulatedKeyboardLayoutOperation
{
    Prepare = 0,
    Activate = 1,
    Restore = 2,
    Release = 3,
}
