/*
 * Camera offering modes; Start picks one and passes each VideoFrame to onFrame until Stop.
 */
using Galnevia.Media;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices;

public interface ICameraDevice : IClientDevice
{
    IReadOnlyList<CameraMode> Modes { get; }

    void Start(CameraMode mode, Action<VideoFrame> onFrame);
    void Stop();
}
