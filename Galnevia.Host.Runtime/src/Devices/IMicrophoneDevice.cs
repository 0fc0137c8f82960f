namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// What is opened on this Host to stand in for a client's microphone.
/// </summary>
/// <remarks>
/// Disposing it removes it.
/// </remarks>
public interface IMicrophoneDevice : IRedirectedDevice
{
    /// <summary>Discard everything buffered and not yet delivered, for example across a discontinuity.</summary>
    void Flush();
}
