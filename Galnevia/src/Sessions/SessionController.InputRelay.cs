/*
 * Forwards the user's keyboard and pointer input to whichever session is set as the relay's
 * target, and drops it silently while there is none. Key releases pass through one extra check:
 * after the target has received the release, a fixed set of scan codes raises LockKeyReleased so
 * that listeners can keep their lock-key state in step. Every other command is passed on without
 * change.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Input;
using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Client.Sessions;

/// <summary>
/// Runs the connection and the remote session off the interface thread without completing the controls.
/// </summary>
internal sealed partial class SessionController : IDisposable
{
    /// <summary>
    /// Forwards the user's input to the session that is active.
    /// </summary>
    /// <remarks>
    /// Decorates the wrapped destination to notice released lock keys so the carry-over clear stays accurate.
    /// </remarks>
    private sealed partial class InputRelay : IRemoteInput
    {
        /// <summary>
        /// The remote session to which input is sent.
        /// </summary>
        public IRemoteInput? Target { get; set; }

        /// <summary>Told after a lock key's release has reached the target.</summary>
        public Action? LockKeyReleased { get; set; }

        /// <inheritdoc />
        public void SendKey(ushort scanCode, bool extended, bool up)
        {
            // Target is read once, so the null check and the send use the same session even if
            // another thread swaps Target in between.
            IRemoteInput? target = Target;
            if (target is null)
            {
                // With no target, the key is dropped and no lock-key release is reported.
                return;
            }
            // The key is forwarded before the check, so listeners hear of a release only after the
            // session has received it.
            target.SendKey(scanCode, extended, up);
            // Only releases count: 0x45 only when extended, and 0x3A or 0x46 only when not
            // extended. A press, or any other code, raises nothing.
            if (up && ((scanCode == 0x45 && extended) || (!extended && (scanCode is 0x3A or 0x46))))
            {
                LockKeyReleased?.Invoke();
            }
        }

        /// <inheritdoc />
        public void SendText(string text) => Target?.SendText(text);

        /// <inheritdoc />
        public void SendPointerAbs(byte monitorId, ushort x, ushort y) => Target?.SendPointerAbs(monitorId, x, y);

        /// <inheritdoc />
        public void SendPointerRel(short dx, short dy) => Target?.SendPointerRel(dx, dy);

        /// <inheritdoc />
        public void SendButton(PointerButton button, bool down) => Target?.SendButton(button, down);

        /// <inheritdoc />
        public void SendButtonAt(byte monitorId, ushort x, ushort y, PointerButton button, bool down) =>
            Target?.SendButtonAt(monitorId, x, y, button, down);

        /// <inheritdoc />
        public void SendWheel(short delta, bool horizontal) => Target?.SendWheel(delta, horizontal);

        /// <inheritdoc />
        public void SendSas() => Target?.SendSas();
    }
}
