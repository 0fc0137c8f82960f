/*
 * Record of four counts from a keyboard cleanup, with no behaviour of its own.
 */
namespace Galnevia.Host.Service.Keyboard;

public sealed record KeyboardCleanupReport(
    int KeysRemoved,
    int FilesDeleted,
    int FilesAtRestart,
    int Failures);
