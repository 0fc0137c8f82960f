/*
 * Four states are listed; Asked comes first, so it is the default value.
 */
namespace Galnevia.Client.Updates;

/// <summary>
/// What one asked remote update came to.
/// </summary>
internal enum RemoteUpdateState
{
    Asked,
    Restarting,
    Done,
    GaveUp
}
