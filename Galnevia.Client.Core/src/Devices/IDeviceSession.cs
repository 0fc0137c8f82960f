/*
 * Declares what a redirected device may do with its connection: queue control and media messages,
 * read the session clock, and raise status, occupant and host-unsupported events. The playback
 * members have defaults, so an implementation without speaker pairing reports the empty pair and
 * ignores speaker sound.
 */
using System;
using Galnevia.Audio;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices;

/// <summary>
///   The connection a device writes into.
/// </summary>
internal interface IDeviceSession
{
    /// <summary>
    ///   Queues a control message; false when it was not sent.
    /// </summary>
    bool SendControl(SessionMessage message);

    /// <summary>
    ///   Queues a media packet; false when it was not sent.
    /// </summary>
    bool SendMedia(ReadOnlySpan<byte> message);

    /// <summary>
    ///   The session clock in microseconds, with which audio packets are stamped.
    /// </summary>
    long NowMicros();

    void RaiseStatusChanged(DeviceStatus status);

    void RaiseOccupantRequestEnded(DeviceOccupantResult result);

    void RaiseHostUnsupported(string text);

    public Guid PlaybackPair => Guid.Empty;

    public void ObserveSpeakerPcm(Guid pair, ReadOnlySpan<short> samples) { }
}
