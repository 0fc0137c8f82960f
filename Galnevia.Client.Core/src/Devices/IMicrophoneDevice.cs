/*
 * Microphone with a PCM format that feeds a sink between Start and Stop.
 */
using Galnevia.Audio;

namespace Galnevia.Client.Core.Devices;

public interface IMicrophoneDevice : IClientDevice
{
    PcmFormat Format { get; }

    void Start(IPcmSink sink);
    void Stop();
}
