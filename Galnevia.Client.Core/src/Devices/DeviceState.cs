/*
 * Lifecycle states of a device offered to a session, from Offered and Pending to Ready,
 * Unsupported, Failed or Closed.
 */

namespace Galnevia.Client.Core.Devices;

public enum DeviceState
{
    Offered,
    Pending,
    Ready,
    Unsupported,
    Failed,
    Closed,
}
