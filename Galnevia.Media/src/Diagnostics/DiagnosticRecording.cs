/*
 * Enumerations naming the recording side, the video timeline, and why media recording stopped.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnevia.Media.Diagnostics;

/// <summary>
/// Members here start at one, so a default value of zero matches no member.
/// </summary>
public enum DiagnosticRecordingSide
{
	Host = 1,
	Client = 2,
}

public enum DiagnosticVideoTimeline
{
	Capture = 1,
	Observed = 2,
}

public enum DiagnosticMediaStopReason
{
	User = 1,
	Duration = 2,
	Paused = 3,
	SessionEnded = 4,
	Reconfigured = 5,
	Overloaded = 6,
	Error = 7,
	ViewerEnded = 8,
	SessionChanged = 9,
	Shutdown = 10,
	StreamFailure = 11,
	PhysicalUserStop = 12,
	CaptureStopped = 13,
	OwnerStopped = 14,
	LocalCaptureChanged = 15,
	DeviceRedirectionStopped = 16,
	DeviceRemoved = 17,
	DeviceLost = 18,
	HostError = 19,
	SourceChanged = 20,
	Normal = 21,
	SessionLocked = 22,
	ConsoleSessionChanged = 23,
	PipelineFailed = 24,
	ClientVisibilityChanged = 25,
	ClientRevocation = 26,
	RemoteInputWithheld = 27,
	RecordingComplete = 31,
	EncoderDeadline = 32,
	SystemAudioDeadline = 33,
	PendingQueue = 34,
	ProducerLayout = 35,
	ProducerProfile = 36,
}
