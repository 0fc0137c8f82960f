/*
 * Declares the factory that asynchronously opens the local device standing in for a client's
 * microphone, from a request.
 */
namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Creates the double a client microphone becomes on this Host.
/// </summary>
public interface IMicrophoneBackend
{
    ValueTask<IMicrophoneDevice> OpenAsync(MicrophoneRequest request, CancellationToken cancellationToken);
}
