/*
 * Declares a speaker that plays host sound in a given format by pulling from a source between
 * Start and Stop. By default it reports no played buffers.
 */
using System;
using Galnevia.Audio;

namespace Galnevia.Client.Core.Devices;

/// <summary>
///   The host's sound coming out of this device. The device pulls from the source while
///   it plays.
/// </summary>
public interface ISpeakerDevice : IClientDevice, IDisposable
{
    void Start(PcmFormat format, IPcmSource source);

    void Stop();

    /// <summary>
    ///   Whether the device reports what it has played.
    /// </summary>
    bool ReportsPlayedBuffers => false;
}
