/*
 * A sound output of this PC lent to a session: the host's sound is played on it between Start and
 * Stop. The EndpointController keeps the output open across Windows' own changes and follows the
 * default output when no output was chosen; a failure the user must act on comes out through
 * Failed as one sentence.
 */
using Galnevia.Audio;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Devices.Audio.Engine;
using Galnevia.Client.Devices.Audio.Runs;

namespace Galnevia.Client.Devices.Audio;

/// <summary>A Windows sound output, playing what the session receives.</summary>
public sealed class WindowsSpeaker : ISpeakerDevice
{
    private const string DefaultName = "Speakers";

    private readonly IAudioEngine _engine;
    private readonly EndpointController _controller;

    /// <summary>The output <paramref name="endpointId"/>, or the default output of Windows for null or empty.</summary>
    public WindowsSpeaker(string? endpointId)
        : this(WasapiEngine.Instance, endpointId)
    {
    }

    internal WindowsSpeaker(IAudioEngine engine, string? endpointId, TimeProvider? time = null)
    {
        _engine = engine;
        _controller = new EndpointController(
            engine, AudioEndpointKind.Playback, string.IsNullOrEmpty(endpointId) ? null : endpointId, time);
        _controller.Failed += text => Failed?.Invoke(text);
    }

    /// <inheritdoc />
    public string DisplayName => _controller.ResolveName(DefaultName);

    /// <inheritdoc />
    public event Action<string>? Failed;

    /// <inheritdoc />
    public void Start(PcmFormat format, IPcmSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        format.Validate();
        _controller.Begin((endpoint, stopped) => RenderRun.Open(_engine, endpoint, format, source, stopped));
    }

    /// <inheritdoc />
    public void Stop() => _controller.Stop();

    /// <inheritdoc />
    public void Dispose() => _controller.Dispose();
}
