/*
 * The keyboard layouts of this PC as a session offers them to the remote PC: every layout Windows
 * has loaded for the person, and the one active on the window's thread. Each layout is read once,
 * by its handle, through the host platform's reader of what a layout types; Refresh reads the list
 * again and CheckActive the active one, and either raises Changed when the snapshot moved.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Input;
using Galnevia.Host.Platform.Input;

namespace Galnevia.Client.Sessions;

/// <summary>This PC's keyboard layouts, read from Windows.</summary>
internal sealed class WindowsKeyboardLayoutSource : IKeyboardLayoutSource
{
    private readonly IWindowsLayoutReader _reader;
    private readonly Func<nint> _activeHandle;
    private readonly Func<nint[]> _loadedHandles;
    private readonly Lock _gate = new();

    /// <summary>Each layout read so far by its handle; null for one that cannot be read.</summary>
    private readonly Dictionary<nint, ClientKeyboardLayout?> _read = new();

    /// <param name="reader">Reads what a layout types; Windows' own when null.</param>
    /// <param name="activeHandle">The active layout's handle; the calling thread's when null.</param>
    /// <param name="loadedHandles">The loaded layouts' handles; Windows' list when null.</param>
    public WindowsKeyboardLayoutSource(IWindowsLayoutReader? reader = null, Func<nint>? activeHandle = null,
        Func<nint[]>? loadedHandles = null)
    {
        _reader = reader ?? new WindowsLayoutReader();
        _activeHandle = activeHandle ?? WindowsLayoutReader.GetActiveLayout;
        _loadedHandles = loadedHandles ?? WindowsLayoutReader.GetLoadedLayouts;
        Snapshot = ReadSnapshot();
    }

    /// <inheritdoc />
    public KeyboardLayoutSnapshot Snapshot { get; private set; }

    /// <inheritdoc />
    public event Action<KeyboardLayoutSnapshot>? Changed;

    /// <summary>Reads the loaded layouts and the active one again; a person may have added or removed one.</summary>
    public void Refresh() => Publish(ReadSnapshot());

    /// <summary>The layout active now, or null when it cannot be read; a switch is published.</summary>
    public ClientKeyboardLayout? CheckActive()
    {
        var active = LayoutOf(_activeHandle());
        var snapshot = Snapshot;
        if (!ReferenceEquals(active, snapshot.Active))
        {
            Publish(snapshot with { Active = active! });
        }

        return active;
    }

    private KeyboardLayoutSnapshot ReadSnapshot()
    {
        var enabled = _loadedHandles().Select(LayoutOf).OfType<ClientKeyboardLayout>().ToList();
        return new KeyboardLayoutSnapshot(enabled, LayoutOf(_activeHandle())!);
    }

    private void Publish(KeyboardLayoutSnapshot snapshot)
    {
        lock (_gate)
        {
            var before = Snapshot;
            if (ReferenceEquals(before.Active, snapshot.Active) && before.Enabled.SequenceEqual(snapshot.Enabled, ReferenceEqualityComparer.Instance))
            {
                return;
            }

            Snapshot = snapshot;
        }

        Changed?.Invoke(snapshot);
    }

    /// <summary>The layout of a handle, read once and kept; null when Windows names no layout for it or it cannot be read.</summary>
    private ClientKeyboardLayout? LayoutOf(nint handle)
    {
        if (handle == nint.Zero)
        {
            return null;
        }

        lock (_gate)
        {
            if (_read.TryGetValue(handle, out var known))
            {
                return known;
            }
        }

        ClientKeyboardLayout? layout = null;
        try
        {
            if (_reader.KlidOf(handle) is { } klid && _reader.Read(klid) is { } dump)
            {
                layout = new ClientKeyboardLayout(dump.ToTable());
            }
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or ArgumentException or InvalidOperationException)
        {
            // A layout Windows cannot describe is not offered.
        }

        lock (_gate)
        {
            return _read.TryAdd(handle, layout) ? layout : _read[handle];
        }
    }
}
