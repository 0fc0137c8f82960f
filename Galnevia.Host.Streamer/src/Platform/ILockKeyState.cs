/*
 * Reads the current lock keys of the keyboard as a LockKeys value.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>What state the lock keys of the keyboard are in.</summary>
internal interface ILockKeyState
{
    LockKeys Read();
}
