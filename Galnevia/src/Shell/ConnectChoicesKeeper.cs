/*
 * Keeps each PC's connect choices in the shared ClientSettings, keyed by the device's Id, and
 * tries to write the settings through the optional store after every change. Lookups only read the
 * settings. Keep and Forget change them and then try to save, and they skip the save when no store
 * was given. The PC the program runs on is never given choices of its own.
 */
using Galnevia.Client.Settings;

using Galnevia.Client.UI;

namespace Galnevia.Client.Shell;

/// <summary>
/// What connecting to one PC means passed on - the person's choices in the dialog,
/// remembered per PC and saved where a settings store is owned.
/// </summary>
internal sealed class ConnectChoicesKeeper(ClientSettings settings, ClientSettingsStore? store)
{
    /// <summary>
    /// Null settings fail at construction rather than at the first lookup. The store may be null,
    /// and then nothing is saved.
    /// </summary>
    private readonly ClientSettings _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    /// <summary>
    /// The choices the keeper remembers for one PC: its own, or the ones the program
    /// was signed in with. One method, so the dialog and connecting cannot drift.
    /// </summary>
    public ConnectChoices ChoicesFor(DeviceRow device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return _settings.ChoicesFor(device.Id);
    }

    /// <summary>Whether the PC carries choices of its own rather than the program's own.</summary>
    public bool Own(DeviceRow device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return _settings.HasOwnChoices(device.Id);
    }

    /// <summary>Remembers a PC's own choices, and saves them where that is owned.</summary>
    /// <returns>True when the PC had no own choices before, so the program's choices were handed over.</returns>
    public bool Keep(DeviceRow device, ConnectChoices choices)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(choices);

        // The PC the program runs on is offered a choice like any other, but what is
        // chosen for it is the program's own behaviour rather than this PC's, so it is
        // never remembered as this PC's own choices - there is no PC to remember them for.
        if (device.ThisPc)
        {
            // Nothing is stored or saved for this PC.
            return false;
        }

        // Read before KeepChoices, so it describes the PC as it was before this call.
        var handedOver = !_settings.HasOwnChoices(device.Id);
        _settings.KeepChoices(device.Id, choices);
        
        // Remembering is best-effort by nature: the PC it stands for is unchanged
        // without it, there is only less saving.
        store?.TrySave(_settings);
        
        return handedOver;
    }

    /// <summary>
    /// Forgets one PC's own choices, so it is offered what the program is signed in with.
    /// </summary>
    public bool Forget(DeviceRow device)
    {
        ArgumentNullException.ThrowIfNull(device);
        
        // When there was nothing to forget, the settings stay as they were and no save is tried.
        if (!_settings.ForgetChoices(device.Id))
        {
            return false;
        }

        // Saved where that is owned - forgetting is a decision about the PC, and a
        // decision only in memory is lost when the program is closed.
        store?.TrySave(_settings);
        return true;
    }
}
