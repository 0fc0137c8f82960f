/*
 * Defines the outcomes of a request to close a program, each pairing a status with a detail code
 * and the text the client is shown.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Devices;

public sealed partial class DeviceRedirector
{
    /// <summary>What the host decided about a close, as the client is told about it.</summary>
    /// <remarks>The detail code stays zero when the client has nothing to change and the text says all there is.</remarks>
    private readonly record struct CloseOutcome(DeviceOccupantCloseStatus Status, DeviceFailureCode Detail, string Text)
    {
        /// <summary>
        /// Refused and Failed carry a detail code; Gone, Closed and StillRunning always carry None.
        /// </summary>
        public static CloseOutcome Refused(DeviceFailureCode detail, string text) => new(DeviceOccupantCloseStatus.Refused, detail, text);
        public static CloseOutcome Failed(DeviceFailureCode detail, string text) => new(DeviceOccupantCloseStatus.Failed, detail, text);
        public static CloseOutcome Gone(string text) => new(DeviceOccupantCloseStatus.Gone, DeviceFailureCode.None, text);
        public static CloseOutcome Closed(string text) => new(DeviceOccupantCloseStatus.Closed, DeviceFailureCode.None, text);
        /// <summary>
        /// StillRunning is for a program that was asked to close, or had no window to ask, and is
        /// still there.
        /// </summary>
        public static CloseOutcome StillRunning(string text) => new(DeviceOccupantCloseStatus.StillRunning, DeviceFailureCode.None, text);
    }
}
