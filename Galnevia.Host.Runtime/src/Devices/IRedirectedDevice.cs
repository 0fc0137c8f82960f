namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// What a redirection created on this Host is, held so it can be removed when it is no longer
/// redirected.
/// </summary>
public interface IRedirectedDevice : IDisposable
{
    /// <summary>The device has failed in a way it will not recover from.</summary>
    event Action<DeviceFailure> Failed;
}
