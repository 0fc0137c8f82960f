namespace Galnevia.Host.Runtime.Devices;

/// <summary>What the speaker on this Host is while the client's speaker is redirected.</summary>
/// <remarks>
/// Disposing it removes it.
/// </remarks>
public interface ISpeakerDevice : IRedirectedDevice
{
    /// <summary>Stop delivering sound until resumed.</summary>
    void Pause();

    /// <summary>Deliver sound again after a pause.</summary>
    void Resume();
}
