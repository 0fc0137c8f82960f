/*
 * Enumerations for a camera: its presentation state, the card it shows, the outcome of each read,
 * the reason for black output, and its color matrix.
 */
namespace Galnevia.Media.Camera;

public enum CameraPresentation
{
	NoSignal,
	Live,
	Paused,
	Standby,
}

/// <summary>
/// Paused is zero, so a default CameraCard value is Paused.
/// </summary>
public enum CameraCard
{
	Paused = 0,
	NoSignal = 1,
}

public enum CameraReadOutcome
{
	Live,
	Card,
	Black,
	Skipped,
	Invalid,
}

public enum CameraBlackReason
{
	None,
	NoSection,
	BadMagic,
	BadVersion,
	BadLayout,
	BadClock,
	Stale,
	BadSlot,
	NeverWritten,
	StaleFrame,
	Torn,
}

public enum CameraColorMatrix
{
	Bt601,
	Bt709,
}
