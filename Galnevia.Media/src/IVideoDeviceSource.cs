/*
 * Interface that supplies a video device, or a reason it can't, and reports whether a given device
 * is lost.
 */
namespace Galnevia.Media;

public interface IVideoDeviceSource
{
	bool TryGetDevice(out VideoDevice device, out string reason);
	bool IsLost(VideoDevice device);
}
