/*
 * Carries the client's opening request: a fixed profile, a starting frame rate (a byte, so at most
 * 255), a total bitrate in kbps shared by all streams, the monitor layout and the capture mode.
 * When a caller leaves out Mode, the session is Hidden and only the layout's primary monitor is
 * captured.
 */
namespace Galnevia.Protocol.Session;

/// <summary>
/// Client to server: start a session and choose a <see cref="SessionProfile"/>. The server sizes
/// the capture and encoder for the whole session, which may host many streams. <see cref="Fps"/>
/// and <see cref="BitrateKbps"/> are the session-wide values: Fps is the session capture/encode
/// rate (adaptive), and BitrateKbps is the total bitrate shared across all streams.
/// </summary>
/// <param name="Profile">The fixed capture policy to use.</param>
/// <param name="Fps">The initial session capture/encode rate.</param>
/// <param name="BitrateKbps">The initial total session bitrate in kilobits per second, shared across streams.</param>
/// <param name="Layout">The client's full monitor layout: each monitor's bounds in virtual-screen pixels and its scale. On the Scaled profile the scale presets the initial encode size; the rest carries DPI relationships and always applies (it is not profile-dependent).</param>
/// <param name="Mode">Whether the session is full (<see cref="SessionMode.Visible"/>: every monitor captured) or Hidden (only <paramref name="Layout"/>'s <see cref="MonitorLayout.PrimaryMonitorIndex"/> captured). Client-chosen and authoritative, so it is NOT profile-dependent; on a Hidden session the server treats the primary as the only capturable monitor and ignores
/// any <see cref="OpenStreamMessage"/> that names another. Defaults to <see cref="SessionMode.Hidden"/>.</param>
public sealed record StartSessionMessage(
	SessionProfile Profile,
	byte Fps,
	uint BitrateKbps,
	MonitorLayout Layout,
	SessionMode Mode = SessionMode.Hidden)
	: SessionMessage(SessionMessageType.StartSession)
{
	/// <summary>
	/// The clone keeps Type, since that is set by the base constructor and copied with the rest of
	/// the record's state.
	/// </summary>
	public override StartSessionMessage Copy() => this with { };
}
