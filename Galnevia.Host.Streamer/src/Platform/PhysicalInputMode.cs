/*
 * Chooses between three ways of handling the user's physical keyboard and mouse.
 */
namespace Galnevia.Host.Streamer.Platform;

/// <summary>How the host treats the keyboard and the mouse the user works with.</summary>
internal enum PhysicalInputMode
{
    /// <summary>
    /// Being zero, Off is also the default value of this enum.
    /// </summary>
    Off = 0,

    /// <summary>The user keeps the keyboard and the mouse.</summary>
    Observe = 1,

    /// <summary>The user's keyboard and mouse are held back while a session is up.</summary>
    Guard = 2
}
