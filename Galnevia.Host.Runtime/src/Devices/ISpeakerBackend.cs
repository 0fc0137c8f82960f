/*
 * Declares the factory SpeakerRelay calls to open the local speaker, passing the slot name, the
 * format and the sink the device writes into.
 */
namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Creates the speaker on this Host whose sound is sent to a client.
/// </summary>
public interface ISpeakerBackend
{
    ValueTask<ISpeakerDevice> OpenAsync(SpeakerRequest request, CancellationToken cancellationToken);
}
