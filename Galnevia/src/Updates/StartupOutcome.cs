/*
 * Two outcomes are listed; Continue comes first, so it is the default value.
 */
namespace Galnevia.Client.Updates;

internal enum StartupOutcome
{
    Continue,
    HandedOver
}
