using System;
using Galnevia.Media;
using Galnevia.Transport;
using Galnevia.Transport.Tunnels;
using Galnevia.Transport.Video;

namespace Galnevia.Client.Core;

/// <summary>
/// user-visible defaults (how long to wait for each phase, where to log) live here; anything the session
/// can sensibly choose for itself stays internal.
/// </summary>
public sealed record RemoteSessionOptions
{
	/// <summary>the transport: timeouts, the optional relay, app-level ping.</summary>
	public SessionSocketOptions Socket { get; init; } = new();

	/// <summary>how the adaptive frame-rate gauge weighs motion, loss and queue pressure against each other.</summary>
	public MotionGaugeOptions Motion { get; init; } = new();

	/// <summary>how long the rate stays up after the last input.</summary>
	public TimeSpan ShowAtOnceAfterInput { get; init; } = TimeSpan.FromSeconds(2);

	/// <summary>low-level tunnel wire-event trace.</summary>
	public Action<string>? SocketTrace { get; init; }

	/// <summary>one line per client-side protocol decision.</summary>
	public Action<string>? SessionTrace { get; init; }

	/// <summary>one line per incoming video/screen frame.</summary>
	public Action<string>? StreamTrace { get; init; }

	/// <summary>how long a phone waits for the PC's sharer approval.</summary>
	public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);

	/// <summary>why this phone wants a session (shown to the sharer).</summary>
	public string? Purpose { get; init; }

	/// <summary>the SSH key the phone wants the PC to trust it with.</summary>
	public string? AskedSshKey { get; init; }

	/// <summary>invoked each time the PC asks someone to wait, with the window.</summary>
	public Action<TimeSpan>? Asking { get; init; }

	/// <summary>invoked when the PC's "please wait" arrives without a timer.</summary>
	public Action<TimeSpan>? WaitingForPc { get; init; }

	/// <summary>the whole accepted handshake must finish within this.</summary>
	public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(5);

	/// <summary>how long a session run is given to begin.</summary>
	public TimeSpan StartTimeout { get; init; } = TimeSpan.FromSeconds(30);

	/// <summary>how long the video/screen channel connect waits for the remote to open a usable socket.</summary>
	public TimeSpan LinkTimeout { get; init; } = TimeSpan.FromSeconds(10);

	/// <summary>how long to wait for a phone's PC-side sign-in.</summary>
	public TimeSpan SignInTimeout { get; init; } = TimeSpan.FromSeconds(50);

	/// <summary>tunnel multiplexing settings.</summary>
	public TunnelMultiplexerOptions Tunnels { get; init; } = new();

	/// <summary>how often an idle link proves itself with an app-level ping.</summary>
	public TimeSpan PingInterval { get; init; } = TimeSpan.FromSeconds(1);

	/// <summary>how often the client publishes its statistics.</summary>
	public TimeSpan StatisticsInterval { get; init; } = TimeSpan.FromSeconds(1);

	/// <summary>after this long with no complete frame the receiver asks the PC to repeat it.</summary>
	public TimeSpan IncompleteFrameTimeout { get; init; } = TimeSpan.FromMilliseconds(250);

	/// <summary>repeated whole-frame requests within this window are not repeated.</summary>
	public TimeSpan KeyframeRequestInterval { get; init; } = TimeSpan.FromMilliseconds(250);

	/// <summary>how many decoded frames may wait for the screen before a late one is simply dropped.</summary>
	public int DecodeQueueLength { get; init; } = 4;

	/// <summary>how late a frame may be before it is dropped at the decoder rather than put on screen.</summary>
	public TimeSpan DecodeBacklog { get; init; } = TimeSpan.FromMilliseconds(250);

	/// <summary>
	/// how late a late key frame may be while a game is running.
	/// </summary>
	public TimeSpan GameDecodeBacklog { get; init; } = TimeSpan.FromMilliseconds(100);

	/// <summary>how long after sending "bye" the link rests before it is declared dead.</summary>
	public TimeSpan ByeGracePeriod { get; init; } = TimeSpan.FromMilliseconds(50);

	/// <summary>builds the decoder the screen plays through.</summary>
	public Func<IVideoDecoder>? DecoderFactory { get; init; }

	/// <summary>how long the device side waits for the handler's answer to a request before counting it dead.</summary>
	public TimeSpan DeviceAnswerTimeout { get; init; } = TimeSpan.FromSeconds(3);

	/// <summary>how long the device start waits for the handler before counting it failed.</summary>
	public TimeSpan DeviceReadyTimeout { get; init; } = TimeSpan.FromSeconds(30);

	/// <summary>how long the device side waits for the handler's follow-up verdict before counting it left behind.</summary>
	public TimeSpan DeviceOccupantResultTimeout { get; init; } = TimeSpan.FromSeconds(15);

	/// <summary>how long the device stop waits for the handler to let go of what it started.</summary>
	public TimeSpan DeviceStopTimeout { get; init; } = TimeSpan.FromSeconds(2);

	/// <summary>builds the encoder a phone's camera stream is made with.</summary>
	public Func<VideoEncoderOptions, IVideoEncoder>? CameraEncoderFactory { get; init; }

	/// <summary>
	/// how many datagrams a camera frame's chunks may be spread across.
	/// </summary>
	public int CameraChunksPerBurst { get; init; } = 64;

	/// <summary>time source in microseconds, overridable for tests.</summary>
	public Func<long>? ClockMicros { get; init; }
}
