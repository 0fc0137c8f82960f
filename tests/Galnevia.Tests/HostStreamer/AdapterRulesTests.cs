/*
 * Checks the decision helpers of the streamer's device and display adapters by calling them with
 * hand-built inputs and comparing the results. The helpers cover camera counting from a device
 * scan, microphone and print failure codes, the cable preference, printer descriptions, retry
 * delays, print options, the pointer coordinate map, lock change tracking, output selection and
 * the input guard's self-check timing. The tests do not depend on one another. The only shared
 * helper is Printer, which builds a colour printer request with the given job formats and two
 * paper sizes.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Audio.Microphone;
using Galnevia.Host.Platform.Camera;
using Galnevia.Host.Platform.Capture;
using Galnevia.Host.Platform.Printing;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Devices;
using Galnevia.Host.Streamer.Platform;
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.HostStreamer;

/// <summary>
/// The decisions the streamer's adapters make over what Windows reports, fed with made-up
/// reports: cameras and microphones, printers and their jobs, the pointer map, lock changes and
/// the output a virtual display is captured from.
/// </summary>
public class AdapterRulesTests
{
    [Fact]
    public void Cameras_are_counted_only_when_the_scan_can_tell()
    {
        // The present flag is true, false, or null when the scan could not tell.
        CameraDeviceNode Node(bool? present) => new("path", "id", "class", present);
        // A node known present gives a count even next to unknown nodes and errors; only unknown
        // nodes, or none at all, give null; a node known absent counts 0.
        Assert.Equal(1, CameraBackendAdapter.CountPresentCameras(new CameraDeviceScan(2, [Node(true), Node(null)], ["denied"])));
        Assert.Null(CameraBackendAdapter.CountPresentCameras(new CameraDeviceScan(1, [Node(null)], [])));
        Assert.Null(CameraBackendAdapter.CountPresentCameras(new CameraDeviceScan(0, [], ["unreadable"])));
        Assert.Equal(0, CameraBackendAdapter.CountPresentCameras(new CameraDeviceScan(1, [Node(false)], [])));
    }

    [Fact]
    public void A_microphone_failure_is_told_to_the_client_by_its_kind()
    {
        // An occupied cable maps to the general Occupied code.
        Assert.Equal(DeviceFailureCode.Occupied, MicrophoneBackendAdapter.CodeOf(MicrophoneFailureKind.CableOccupied));
        Assert.Equal(DeviceFailureCode.ComponentMissing, MicrophoneBackendAdapter.CodeOf(MicrophoneFailureKind.ComponentMissing));
        Assert.Equal(DeviceFailureCode.AccessDenied, MicrophoneBackendAdapter.CodeOf(MicrophoneFailureKind.AccessDenied));
        Assert.Equal(MicrophoneAvailability.SwitchOnHint, MicrophoneAvailability.HintFor(MicrophoneDriverProblem.EndpointsSwitchedOff));
        Assert.Equal(MicrophoneAvailability.CableHint, MicrophoneAvailability.HintFor(MicrophoneDriverProblem.NotInstalled));
    }

    [Theory]
    [InlineData(MicrophoneCableChoice.Galnevia, MicrophoneCablePreference.GalneviaDriver)]
    [InlineData(MicrophoneCableChoice.VbCable, MicrophoneCablePreference.VbCable)]
    [InlineData(MicrophoneCableChoice.Steam, MicrophoneCablePreference.SteamStreamingMicrophone)]
    [InlineData(MicrophoneCableChoice.Auto, MicrophoneCablePreference.Auto)]
    public void The_cable_setting_picks_the_cable(MicrophoneCableChoice choice, MicrophoneCablePreference expected)
    {
        // Each setting maps to exactly one preference; Steam, for example, maps to the Steam
        // streaming microphone.
        Assert.Equal(expected, DeviceBackendsEnvironment.PreferenceOf(choice));
    }

    private static PrinterRequest Printer(params PrintJobFormat[] formats) => new("Office printer",
        new PrinterOfferParameters(PrinterFlags.Colour, 1, formats, [new PaperSize(21000, 29700), new PaperSize(1, 1)], null, []));

    [Fact]
    public void A_printer_is_described_with_the_papers_windows_takes_and_only_if_it_takes_pdf()
    {
        var description = PrinterDescriptions.FromRequest(Printer(PrintJobFormat.Pdf), "p1", Guid.NewGuid());
        Assert.Single(description.PaperSizes);
        Assert.True(description.IsColor);

        // A printer that offers only XPS is refused with MalformedParameters.
        var refused = Assert.Throws<DeviceBackendException>(() =>
            PrinterDescriptions.FromRequest(Printer(PrintJobFormat.Xps), "p2", Guid.NewGuid()));
        Assert.Equal(DeviceFailureCode.MalformedParameters, refused.Code);
    }

    [Fact]
    public void Queue_failures_and_leftover_waits_map_as_the_backend_reports_them()
    {
        Assert.Equal(DeviceFailureCode.AccessDenied, PrinterBackendAdapter.FailureCodeOf(PrintQueueOutcome.AccessDenied));
        Assert.Equal(DeviceFailureCode.NoSuchDevice, PrinterBackendAdapter.FailureCodeOf(PrintQueueOutcome.Missing));
        Assert.Equal(DeviceFailureCode.UnsupportedSystem, PrinterBackendAdapter.FailureCodeOf(PrintQueueOutcome.Failed));
        // The delay doubles up to the cap: 1 min becomes 2 min, and 8 min would become 16 min but
        // is held at 10.
        Assert.Equal(TimeSpan.FromMinutes(2), PrinterBackendAdapter.NextLeftoverDelay(TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10)));
        Assert.Equal(TimeSpan.FromMinutes(10), PrinterBackendAdapter.NextLeftoverDelay(TimeSpan.FromMinutes(8), TimeSpan.FromMinutes(10)));
    }

    [Fact]
    public void Job_settings_map_to_the_clients_print_options()
    {
        Assert.Equal(PrintQuality.High, PrinterJobMapping.Quality(Galnevia.Ipp.IppPrintQuality.High));
        Assert.Equal(PrintColourMode.Monochrome, PrinterJobMapping.ColourMode("monochrome"));
        // The American spelling "color" maps to Colour.
        Assert.Equal(PrintColourMode.Colour, PrinterJobMapping.ColourMode("color"));
    }

    [Fact]
    public void The_pointer_map_places_each_monitor_where_the_layout_expects_it_and_clamps_at_the_edge()
    {
        // Two monitors side by side: monitor 2 starts at x 1920 and is 1280 wide.
        var layout = new MonitorLayout([
            new MonitorDescriptor(1, 1920, 1080, 60, 0, 0, true),
            new MonitorDescriptor(2, 1280, 1024, 60, 1920, 0, false)]);
        var map = PointerMap.Build(layout, [], []);

        Assert.True(map.TryMap(2, 1500, 10, out var x, out var y));
        // Local x 1500 lies past monitor 2's right edge, so it is clamped to its last column: 1920
        // + 1279 = 3199.
        Assert.Equal((3199, 10), (x, y));
        Assert.True(map.Locate(3000, 5, out var monitor, out var localX, out _));
        // Desktop x 3000 falls on monitor 2, at local 3000 − 1920 = 1080.
        Assert.Equal((2, 1080), (monitor, localX));
        // An unknown monitor id is refused.
        Assert.False(map.TryMap(3, 0, 0, out _, out _));
    }

    [Fact]
    public void Only_a_change_of_the_lock_flag_is_reported_and_never_the_first_reading()
    {
        var tracker = new LockChangeTracker();
        Assert.True(tracker.IsAheadOfFlag(false));
        // Repeated false readings give null; only the change to true reports true, and the change
        // back reports false.
        Assert.Null(tracker.OnReading(false));
        Assert.Null(tracker.OnReading(false));
        Assert.True(tracker.OnReading(true));
        Assert.False(tracker.IsAheadOfFlag(true));
        Assert.False(tracker.OnReading(false));
    }

    [Fact]
    public void A_virtual_display_is_captured_from_the_attached_output_that_carries_its_name()
    {
        DisplayOutput[] outputs =
        [
            new(0, @"\\.\DISPLAY1", true, 0, 0, 1920, 1080),
            new(3, @"\\.\DISPLAY5", false, 0, 0, 1920, 1080),
            new(4, @"\\.\DISPLAY5", true, 1920, 0, 1280, 1024),
        ];
        // The name matches regardless of case, and of the two DISPLAY5 outputs only the attached
        // one is chosen; 4 is that output's own index field, not its position in the array, which
        // is 2.
        Assert.Equal(4, OutputSelection.FindIndex(outputs, @"\\.\display5"));
        Assert.Null(OutputSelection.FindIndex(outputs, @"\\.\DISPLAY9"));
        // A null name gives null.
        Assert.Null(OutputSelection.FindIndex(outputs, null));
    }

    [Fact]
    public void The_guard_counts_as_failing_while_its_self_check_failures_follow_each_other()
    {
        var check = new GuardSelfCheck();
        // The same failure is noted twice, at 10 000 ms and 12 000 ms.
        check.Note("the hooks did not show the self-check within 500 ms", 10_000);
        check.Note("the hooks did not show the self-check within 500 ms", 12_000);
        // Failing time is counted from the first note: 14 500 − 10 000 = 4.5 s.
        Assert.Equal(4.5, check.FailingSeconds(14_500));
        // 5 001 ms after the last note, the run is no longer counted.
        Assert.Null(check.FailingSeconds(17_001));
        check.Note("something else", 18_000);
        // A note with a different text gives no failing time, even when read at the moment it was
        // noted.
        Assert.Null(check.FailingSeconds(18_000));
    }
}
