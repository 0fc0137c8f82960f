/*
 * Keeps lifetime device counters in two forms: a mutable class of 64-bit fields that worker
 * threads bump atomically, and an immutable record that reports carry. Snapshot copies each field
 * into the record with Interlocked.Read, which never returns a half-written 64-bit value, even
 * where such values are not written in one step. The counters are read one after another, not all
 * at once, so a snapshot is not a single consistent instant. Snapshot never fills Outcomes, so it
 * stays null in the record it returns.
 */
namespace Galnevia.Client.Core.Devices;

/// <summary>
/// Everything this client's device engine has done, as numbers.
/// <para>
/// Every counter is a lifetime total.
/// </para>
/// <para>
/// <b>Outcomes</b> carries the per-device report, when one is attached.
/// </para>
/// </summary>
public sealed record DeviceStatistics(
	long AudioPacketsSent,
	long AudioFramesDiscarded,
	long AudioPacketsReceived,
	long AudioPacketsDropped,

	long CameraFramesSent,
	long CameraKeyframesSent,
	long CameraChunksSent,
	long CameraFramesDropped,
	long CameraFramesRefused,
	long CameraPacingWaits,
	long KeyframeRequestsHonoured,
	long KeyframeRequestsIgnored,

	long PrintJobsAccepted,
	long PrintJobsRejected,
	long PrintJobsPrinted,
	long PrintJobsFailed,
	long PrintBytesReceived,
	long PrintMessagesDropped,

	long UnknownMediaPackets,
	long DirectionDrops,
	long MalformedDeviceMessages,
	long AnswersIgnored,
	long ReliableMessagesLost,
	long DevicesAbandoned,

	long CameraUsesBegun = 0,
	long CameraUsesEnded = 0,
	long CameraStarts = 0,
	long CameraStops = 0,

	Galnevia.Protocol.Reports.DevicesReport? Outcomes = null);

/// <summary>
/// The mutable side: plain integers, bumped with Interlocked from whichever thread does the
/// work, and read out as a whole with <see cref="Snapshot"/>.
/// </summary>
internal sealed class DeviceCounters
{
	/// <summary>
	/// The fields are public so writers can pass them by ref to Interlocked.Increment or
	/// Interlocked.Add. A plain ++ run by two threads at once can lose one of the increments, so
	/// every writer must use Interlocked.
	/// </summary>
	public long AudioPacketsSent;
	public long AudioFramesDiscarded;
	public long AudioPacketsReceived;
	public long AudioPacketsDropped;
	public long CameraFramesSent;
	public long CameraKeyframesSent;
	public long CameraChunksSent;
	public long CameraFramesDropped;
	public long CameraFramesRefused;
	public long CameraPacingWaits;
	public long KeyframeRequestsHonoured;
	public long KeyframeRequestsIgnored;
	public long PrintJobsAccepted;
	public long PrintJobsRejected;
	public long PrintJobsPrinted;
	public long PrintJobsFailed;
	/// <summary>
	/// This total is read the same way as the others, so whatever adds to it must also add
	/// atomically.
	/// </summary>
	public long PrintBytesReceived;
	public long PrintMessagesDropped;
	public long UnknownMediaPackets;
	public long DirectionDrops;
	public long MalformedDeviceMessages;
	public long AnswersIgnored;
	public long ReliableMessagesLost;
	public long DevicesAbandoned;
	/// <summary>
	/// These four map to record parameters that default to 0. Snapshot reads CameraUsesBegun before
	/// CameraUsesEnded, so uses that end during a snapshot can leave Ended above the Begun value
	/// read just before it. Subtracting one from the other can therefore give a negative number.
	/// </summary>
	public long CameraUsesBegun;
	public long CameraUsesEnded;
	public long CameraStarts;
	/// <summary>
	/// Snapshot names every counter explicitly. A new field must be added both to the record and to
	/// Snapshot, or it never appears in any report.
	/// </summary>
	public long CameraStops;

	/// <summary>Reads every counter into an immutable <see cref="DeviceStatistics"/>.</summary>
	public DeviceStatistics Snapshot() => new(
		AudioPacketsSent: Interlocked.Read(in AudioPacketsSent),
		AudioFramesDiscarded: Interlocked.Read(in AudioFramesDiscarded),
		AudioPacketsReceived: Interlocked.Read(in AudioPacketsReceived),
		AudioPacketsDropped: Interlocked.Read(in AudioPacketsDropped),
		CameraFramesSent: Interlocked.Read(in CameraFramesSent),
		CameraKeyframesSent: Interlocked.Read(in CameraKeyframesSent),
		CameraChunksSent: Interlocked.Read(in CameraChunksSent),
		CameraFramesDropped: Interlocked.Read(in CameraFramesDropped),
		CameraFramesRefused: Interlocked.Read(in CameraFramesRefused),
		CameraPacingWaits: Interlocked.Read(in CameraPacingWaits),
		KeyframeRequestsHonoured: Interlocked.Read(in KeyframeRequestsHonoured),
		KeyframeRequestsIgnored: Interlocked.Read(in KeyframeRequestsIgnored),
		PrintJobsAccepted: Interlocked.Read(in PrintJobsAccepted),
		PrintJobsRejected: Interlocked.Read(in PrintJobsRejected),
		PrintJobsPrinted: Interlocked.Read(in PrintJobsPrinted),
		PrintJobsFailed: Interlocked.Read(in PrintJobsFailed),
		PrintBytesReceived: Interlocked.Read(in PrintBytesReceived),
		PrintMessagesDropped: Interlocked.Read(in PrintMessagesDropped),
		UnknownMediaPackets: Interlocked.Read(in UnknownMediaPackets),
		DirectionDrops: Interlocked.Read(in DirectionDrops),
		MalformedDeviceMessages: Interlocked.Read(in MalformedDeviceMessages),
		AnswersIgnored: Interlocked.Read(in AnswersIgnored),
		ReliableMessagesLost: Interlocked.Read(in ReliableMessagesLost),
		DevicesAbandoned: Interlocked.Read(in DevicesAbandoned),
		CameraUsesBegun: Interlocked.Read(in CameraUsesBegun),
		CameraUsesEnded: Interlocked.Read(in CameraUsesEnded),
		CameraStarts: Interlocked.Read(in CameraStarts),
		CameraStops: Interlocked.Read(in CameraStops));
}
