using Galnevia.Client.Core.Devices;
using Galnevia.Protocol.Reports;

namespace Galnevia.Client.Redirection;

/// <summary>
/// What the session exposes of its device redirection: what it saw on the desktop, its 
/// changes, and switching toggable devices off. <see cref="HostKnowsNoDevices"/> tells the 
/// view an answer is not coming.
/// </summary>
internal interface ISessionDevices
{
    /// <summary>The desktop's current devices, as far as this client knows.</summary>
    IReadOnlyList<DeviceStatus> Devices { get; }

    /// <summary>
    /// The desktop's devices as last reported: what the view redraws a live Devices panel 
    /// from. Null unless the session provides one.
    /// </summary>
    DevicesReport? DeviceReport => null;

    /// <summary>A device's state changed.</summary>
    event Action<DeviceStatus>? DeviceStatusChanged;

    /// <summary>
    /// A request the desktop answered: what happened to the occupant asked to be logged off.
    /// </summary>
    event Action<DeviceOccupantResult>? DeviceOccupantRequestEnded;

    /// <summary>
    /// The desktop refused device redirection, with the text that carries the limitation.
    /// </summary>
    event Action<string>? DeviceRedirectionUnsupported;

    /// <summary>The desktop reports no devices at all, so the option can stay off.</summary>
    bool HostKnowsNoDevices { get; }

    /// <summary>
    /// Switches a toggable device off from the client. Returns whether the request was sent.
    /// </summary>
    bool CloseDevice(byte redirectId);

    /// <summary>
    /// Asks the desktop to log one occupant off a device, naming the occupant's token; the 
    /// result comes back through <see cref="DeviceOccupantRequestEnded"/>. Returns whether 
    /// the request was sent.
    /// </summary>
    bool CloseDeviceOccupant(byte redirectId,uint token,bool force);
}
