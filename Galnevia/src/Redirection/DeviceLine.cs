using Galnevia.Client.Core.Devices;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Redirection;

/// <summary>
/// One device's line on the status: its label, kind, text, level, whether it can be 
/// switched off, and who occupies it. Pure state and text, independent of any UI widget.
/// </summary>
internal sealed record DeviceLine(byte? RedirectId,DeviceKind? Kind,string Name,
    string Text, DeviceLevel Level, bool CanSwitchOff, DeviceOccupants? Occupants = null);
