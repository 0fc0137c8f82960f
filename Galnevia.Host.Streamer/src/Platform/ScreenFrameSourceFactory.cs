/*
 * Creates the frame source for a virtual monitor. It polls until the display resolves to a
 * capturable output, opens a capturer for that output and logs what was chosen. The calling thread
 * blocks in this loop for up to OutputWait.
 */
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Capture;
using Galnevia.Host.Runtime.Frames;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Captures the output a virtual display is placed on, once Windows
/// reports it.
/// </summary>
internal sealed class ScreenFrameSourceFactory : IFrameSourceFactory
{
    // Outputs are attached moments after a monitor is announced. A display
    // that resolves to none of them for longer than this cannot be captured.
    private static readonly TimeSpan OutputWait = TimeSpan.FromSeconds(3);
    private readonly ILogger _logger;

    public ScreenFrameSourceFactory(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public IFrameSource Create(MonitorDescriptor monitor, VirtualDisplay display)
    {
        ArgumentNullException.ThrowIfNull(display);

        // A just-attached virtual display may not have an output yet; it is
        // looked for until OutputWait has passed.
        var attempts = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            // Each pass repeats the lookup, and why keeps the reason from the latest failed
            // attempt for the exception message.
            if (ScreenFrameSource.TryLocate(display, out var device, out var index, out var why))
            {
                var capturer = ScreenFrameSource.OpenCapturer(index, _logger, monitor.Id, device, display);
                _logger.LogInformation(
                    "Monitor {Id}: capturing {Device} (output {Index}) with {Kind}, {Width}x{Height}{Card}",
                    monitor.Id,
                    device,
                    index,
                    capturer.Kind,
                    capturer.Width,
                    capturer.Height,
                    capturer is DxgiDuplicationCapturer duplication ? $", drawn by {duplication.AdapterName}" : string.Empty);

                return new ScreenFrameSource(monitor.Id, display, device, index, capturer, _logger);
            }

            // Elapsed is checked only after a failed attempt, so at least one lookup always runs;
            // with 50 ms sleeps, about 60 attempts fit in 3 seconds.
            if (attempts.Elapsed > OutputWait)
            {
                throw new FrameSourceException($"Monitor {monitor.Id} cannot be captured: {why}.");
            }

            Thread.Sleep(50);
        }
    }
}
