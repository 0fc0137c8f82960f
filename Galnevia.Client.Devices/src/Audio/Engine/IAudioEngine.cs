/*
 * Sets the contract between the device code and the sound system. The engine answers questions
 * about endpoints, the default device and the microphone switch, and it opens streams that call
 * back into a capture receiver or a render source. CaptureRun and RenderRun implement those
 * callback interfaces and rely on the order OnOpened, then data or fills, then OnStopped to build
 * their converters late. The query methods may throw; AudioEndpointReader and EndpointController
 * catch those failures and treat them as no endpoint or as a failure to report. Endpoint ids pass
 * between the queries and the open methods as the same strings.
 */
using Galnevia.Client.Devices.Audio.Conversion;

namespace Galnevia.Client.Devices.Audio.Engine;

/// <summary>
/// The sound of Windows behind the client, reduced to the questions the editors ask and to the streams they open:
/// the endpoints that are around, the default endpoint of one direction, a watch of the default device of one
/// direction, the privacy switch that keeps the microphone from the application, and two kinds of streams.
/// </summary>
/// <remarks>
/// A stream is stopped by disposing it. Every callback of a stream arrives on a thread of the sound system,
/// outside the client loop; the converters are built inside the callbacks.
/// </remarks>
internal interface IAudioEngine
{
    /// <summary>The endpoints that are active in one direction at the moment, in the engine's own order.</summary>
    IReadOnlyList<AudioEndpoint> GetEndpoints(AudioEndpointKind kind);

    /// <summary>The endpoint with the given id, if it is still there.</summary>
    AudioEndpoint? FindEndpoint(string id);

    /// <summary>
    /// The endpoint that <c>eConsole</c> points to in one direction, the role of the "default device" of Windows.
    /// </summary>
    AudioEndpoint? GetDefaultEndpoint(AudioEndpointKind kind);

    /// <summary>
    /// Calls <paramref name="changed" /> on a thread of the sound system whenever the default endpoint of one
    /// direction changes. Disposing the watch keeps the callback from running again.
    /// </summary>
    IDisposable WatchDefault(AudioEndpointKind kind, Action changed);

    /// <summary>
    /// The text of a privacy switch of Windows that keeps the application from the microphone. Null when nothing
    /// is switched off or when the question could not be asked.
    /// </summary>
    string? GetMicrophoneBlock();

    /// <summary>
    /// Opens an endpoint for capture, a sound output as loopback, and delivers its packets to the receiver.
    /// </summary>
    IAudioStream OpenCapture(string? endpointId, bool loopback, ICaptureReceiver receiver);

    /// <summary>
    /// Opens a sound output and asks the source to fill every buffer of output.
    /// </summary>
    IAudioStream OpenRender(string? endpointId, IRenderSource source);
}

/// <summary>
/// One open stream of an endpoint, stopped by disposing it.
/// </summary>
internal interface IAudioStream : IDisposable
{
    /// <summary>The mix format of the endpoint as text, for the diagnostic record.</summary>
    string FormatText { get; }
}

/// <summary>
/// What the engine tells the receiver of a capture stream: <see cref="OnOpened" /> comes first and builds the
/// converter, then the data comes, then the end of the stream.
/// </summary>
internal interface ICaptureReceiver
{
    /// <summary>
    /// Called before any OnData; CaptureRun builds its converter for this format here and keeps the
    /// format as text for ActiveFormat.
    /// </summary>
    void OnOpened(EndpointFormat format);

    /// <summary>One packet of the endpoint, as the buffer of Windows lays it down.</summary>
    void OnData(ReadOnlySpan<byte> frames);

    /// <summary>The stream is dead, and why; null when the run was closed by its owner, which knows that already.</summary>
    void OnStopped(AudioEngineException? error);
}

/// <summary>
/// What the engine asks of the source of a render stream: <see cref="OnOpened" /> comes first and builds the
/// converter, then the buffers of output are asked for.
/// </summary>
internal interface IRenderSource
{
    /// <summary>
    /// Called before any OnFill, with the format the endpoint plays; RenderRun builds its converter
    /// from the source format to this one and keeps the format as text.
    /// </summary>
    void OnOpened(EndpointFormat format);

    /// <summary>
    /// Fills the buffer of output of the endpoint completely, with sound or with silence.
    /// </summary>
    void OnFill(Span<byte> frames);

    /// <summary>The stream is dead, and why; null when the run was closed by its owner, which knows that already.</summary>
    void OnStopped(AudioEngineException? error);

    /// <summary>The pair token the playback observer of the source asks for, or <see cref="Guid.Empty" /> when there is none.</summary>
    Guid PlaybackPair => Guid.Empty;

    /// <summary>The samples played for <see cref="PlaybackPair" />, forwarded to the source.</summary>
    void OnPlayed(Guid pair, ReadOnlySpan<short> samples)
    {
    }
}
