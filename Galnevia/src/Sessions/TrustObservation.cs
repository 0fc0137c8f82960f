/*
 * Keeps, on the saved device row, what the PC itself said about trusting this user. ForPc builds
 * the callback that writes to the settings. Refused, WatchEndAsync and Ready decide which
 * connection events call it with true or false. Callers pass the callback along unchanged, and a
 * null callback makes every path do nothing.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;

namespace Galnevia.Client.Sessions;

/// <summary>
/// What a session dialog does when the PC itself answers about a device this user has as trusted:
/// the device's row keeps what the PC said.
/// </summary>
internal static class TrustObservation
{
    /// <summary>The observation for a device in the list, or none for a device that only lives in this session.</summary>
    internal static Action<bool>? ForPc(DeviceRow device, ClientSettings settings, ClientSettingsStore? store, Action? changed = null)
    {
        // A device that is not in the saved list has nowhere to keep the answer, so no callback is
        // made.
        if (!device.Added)
        {
            return null;
        }

        // The row is keyed by its Number, or by its Id when it has no Number.
        string number = device.Number ?? device.Id;
        // Captured when the callback is made, normally on the dialog's thread. The callback may
        // later run on a thread-pool thread, because the awaits before it use
        // ConfigureAwait(false).
        SynchronizationContext? context = SynchronizationContext.Current;
        return trusted =>
        {
            void apply()
            {
                // Saving and the change notice happen only when KeepTrusted returns true.
                if (settings.KeepTrusted(number, trusted))
                {
                    store?.TrySave(settings);
                    changed?.Invoke();
                }
            }

            // Posts back to the captured context when called from another thread; with no context
            // captured, or when already on it, the update runs inline.
            if (context is not null && SynchronizationContext.Current != context)
            {
                context.Post(_ => apply(), null);
            }
            else
            {
                apply();
            }
        };
    }

    /// <summary>What a refusal means about trust for this device; nothing that is not about it.</summary>
    internal static void Refused(Action<bool>? observe, Exception failure)
    {
        // Unauthorized always means not trusted. A rejection counts only through its refusal
        // reason, and any other failure is ignored.
        if (failure is RemoteSessionException { Error: RemoteSessionError.TrustRemoved })
        {
            observe?.Invoke(false);
        }
        else if (failure is RemoteSessionException { Error: RemoteSessionError.Refused } rejected
            && rejected.InnerException is SessionRefusedException refused)
        {
            Refused(observe, refused.Reason);
        }
    }

    /// <summary>
    /// What a connection's refusal wording means about trust: only the host's wordings for a decision
    /// at the PC count; any other refusal says nothing about trust.
    /// </summary>
    internal static void Refused(Action<bool>? observe, string reason)
    {
        // These are exact, untranslated host wordings; any other reason, including a translated
        // one, says nothing about trust.
        bool declined = reason is "The person at the PC declined the connection."
            or "Nobody at the PC answered in time."
            or "The PC is locked: nobody at it can allow the connection."
            or "Nobody is signed in at the PC to allow the connection."
            or "The PC does not show its screen: only an account it trusts connects to it. Ask its owner for trust.";
        if (declined)
        {
            observe?.Invoke(false);
        }
    }

    /// <summary>Watches the end of a connection, so a PC that ends it as unauthorized is remembered as not trusting.</summary>
    internal static async Task WatchEndAsync(Action<bool> observe, Task<RemoteSessionEnd> completion)
    {
        RemoteSessionEnd end = await completion.ConfigureAwait(false);
        // Only an unauthorized end counts; a normal end or another error leaves the row as it is.
        if (end.Error == RemoteSessionError.TrustRemoved)
        {
            observe?.Invoke(false);
        }
    }

    /// <summary>A connection that is under way: what it says, and the watch that learns when it ends.</summary>
    internal static void Ready(Action<bool>? observe, bool byTrust, Task<RemoteSessionEnd> completion)
    {
        if (observe is not null)
        {
            // Reports true for a connection admitted by trust and false for one that needed the
            // person at the PC.
            observe(byTrust);
            // The watch is started and not awaited; it reports later, when the session ends.
            _ = WatchEndAsync(observe, completion);
        }
    }
}
