/*
 * How a lent device's line on the Devices menu is marked: working, waiting for the remote PC,
 * switched off on purpose, or a problem.
 */
namespace Galnevia.Client.Redirection;

/// <summary>The state of a device line, as its mark shows it.</summary>
internal enum DeviceLevel
{
    /// <summary>Opening, starting or on standby: waiting for the remote PC.</summary>
    Waiting,

    /// <summary>The remote PC uses it.</summary>
    Working,

    /// <summary>Closed on purpose, by the user or the end of the session.</summary>
    Off,

    /// <summary>It failed, was refused or is held by a program there.</summary>
    Problem
}
