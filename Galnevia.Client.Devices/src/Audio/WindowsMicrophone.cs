/*
 * A microphone of this PC lent to a session: between Start and Stop its sound goes to the sink as
 * 48 kHz mono 16-bit, converted by CaptureConverter. The EndpointController keeps the microphone
 * open across Windows' own changes and follows the default one when none was chosen; a privacy
 * switch that is off, or any failure the user must act on, comes out through Failed.
 */
using Galnevia.Audio;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Devices.Audio.Conversion;
using Galnevia.Client.Devices.Audio.Engine;
using Galnevia.Client.Devices.Audio.Runs;

namespace Galnevia.Client.Devices.Audio;

/// <summary>A Windows microphone, feeding the session.</summary>
public sealed class WindowsMicrophone : IMicrophoneDevice
{
    private const string DefaultName = "Microphone";

    private readonly IAudioEngine _engine;
    private readonly EndpointController _controller;

    /// <summary>The microphone <paramref name="endpointId"/>, or the default one of Windows for null or empty.</summary>
    public WindowsMicrophone(string? endpointId)
        : this(WasapiEngine.Instance, endpointId)
    {
    }

    internal WindowsMicrophone(IAudioEngine engine, string? endpointId, TimeProvider? time = null)
    {
        _engine = engine;
        _controller = new EndpointController(
            engine, AudioEndpointKind.Capture, string.IsNullOrEmpty(endpointId) ? null : endpointId, time);
        _controller.Failed += text => Failed?.Invoke(text);
    }

    /// <inheritdoc />
    public string DisplayName => _controller.ResolveName(DefaultName);

    /// <inheritdoc />
    public PcmFormat Format => CaptureConverter.OutputFormat;

    /// <inheritdoc />
    public event Action<string>? Failed;

    /// <inheritdoc />
    public void Start(IPcmSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _controller.Begin((endpoint, stopped) => CaptureRun.Open(_engine, endpoint, sink, stopped));
    }

    /// <inheritdoc />
    public void Stop() => _controller.Stop();

    /// <inheritdoc />
    public void Dispose() => _controller.Dispose();
}
