/*
 * There is no none member, so the default value is RunHere.
 */
namespace Galnevia.Client.Updates;

internal enum BootstrapKind
{
    RunHere,
    HandOver,
    CopyThenHandOver
}
