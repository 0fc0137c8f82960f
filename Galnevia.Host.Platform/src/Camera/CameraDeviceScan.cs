namespace Galnevia.Host.Platform.Camera;

/// <summary>
/// Everything there is to know about one camera interface of the source class, found in
/// the device registry.
/// </summary>
/// <param name="InterfacePath">The device interface's path, as the camera enumeration names it.</param>
/// <param name="InstanceId">The device instance the interface belongs to.</param>
/// <param name="SourceClassId">The registered source class.</param>
/// <param name="Present">
/// Whether a device with this instance is there right now, or <c>null</c> when that could
/// not be told.
/// </param>
public sealed record CameraDeviceNode(string InterfacePath, string InstanceId, string SourceClassId, bool? Present);

/// <summary>
/// A read of the machine's camera class: every camera interface of the source class that
/// the device registry has a node for, whether its device is there, and what went wrong.
/// </summary>
public sealed record CameraDeviceScan(
    int InterfacesExamined,
    IReadOnlyList<CameraDeviceNode> Nodes,
    IReadOnlyList<string> Problems)
{
    /// <summary>Nodes whose device is present.</summary>
    public int PresentCount => Nodes.Count(node => node.Present == true);

    /// <summary>Nodes of devices that are not there.</summary>
    public int PhantomCount => Nodes.Count(node => node.Present == false);

    /// <summary>Nodes whose device could not be judged.</summary>
    public int UndeterminedCount => Nodes.Count(node => node.Present is null);
}

/// <summary>
/// Whether one node was removed, with what was done or why not.
/// </summary>
public sealed record CameraNodeRemoval(CameraDeviceNode Node, bool Removed, string Detail);
