/*
 * Relays the system's network address change event to any number of subscribers through one
 * private delegate, hooking the system event at most once.
 */
using System.Net.NetworkInformation;

namespace Galnevia.Client.Shell;

/// <summary>
/// Passes on the operating system's word of every change to the
/// machine's network addresses.
/// </summary>
internal sealed class SystemNetworkWatch : INetworkWatch
{
    /// <summary>The one shared instance, however many signed-in shells
    /// there are; the system's event is subscribed to once.</summary>
    public static SystemNetworkWatch Instance { get; } = new();

    private readonly Lock _gate = new();
    private Action? _changed;
    private bool _listening;

    public event Action? Changed
    {
        add
        {
            if (value is null) return;
            using (_gate.EnterScope())
            {
                _changed += value;
                // Once hooked, later adds only join the delegate, so the system handler is never
                // attached twice.
                if (_listening) return;
                try
                {
                    NetworkChange.NetworkAddressChanged += OnAddressChanged;
                    _listening = true;
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // Without the system's event no change is passed on;
                    // listening is tried again with the next subscriber.
                }
            }
        }
        remove
        {
            if (value is null) return;
            // The system hook stays after the last handler leaves; address changes then find a
            // null delegate and do nothing.
            using (_gate.EnterScope()) _changed -= value;
        }
    }

    private void OnAddressChanged(object? sender, EventArgs e)
        => Volatile.Read(in _changed)?.Invoke();
}
