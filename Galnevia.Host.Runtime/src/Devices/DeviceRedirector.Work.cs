/*
 * Private records: the creation loop's unit of work and a program prepared for an occupied-device
 * answer.
 */
namespace Galnevia.Host.Runtime.Devices;

public sealed partial class DeviceRedirector
{
    /// <summary>
    /// The scope travels with the slot, so work read after its session ended stops.
    /// </summary>
    private readonly record struct CreationWork(DeviceScope Scope, DeviceSlot Slot);

    /// <summary>A program named in an answer, with as much as fits of what the host called it.</summary>
    private sealed record Named(OccupantProgram Program, string Image, string Name)
    {
        /// <summary>The best name to show: the one the program calls itself, else the image.</summary>
        public string Display => Name.Length > 0 ? Name : Image;
    }
}
