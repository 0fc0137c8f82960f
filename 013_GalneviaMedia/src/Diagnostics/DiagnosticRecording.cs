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
	RecordingComplete = 8,
	EncoderDeadline = 9,
	SystemAudioDeadline = 10,
	PendingQueue = 11,
	ProducerLayout = 12,
	ProducerProfile = 13,
}
