/*
 * The four kinds of devices a person lends from the device pages: the remote PC's sound played
 * here, this PC's microphone and camera, and its printers.
 */
namespace Galnevia.Client.Redirection;

/// <summary>A group of devices of the device pages, each with its switch and list.</summary>
internal enum DeviceGroup
{
    /// <summary>The sound of the remote PC, played on an output of this PC.</summary>
    Sound,

    /// <summary>A microphone of this PC.</summary>
    Microphone,

    /// <summary>A camera of this PC.</summary>
    Camera,

    /// <summary>The printers of this PC, any number of them.</summary>
    Printers,
}
