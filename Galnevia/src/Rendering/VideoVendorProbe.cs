/*
 * Decides whether the active GPU's driver upscaler really changes pixels. RunAsync maps the
 * adapter's vendor to an upscaler mode. It then runs ProbeFormatAsync once for an NV12 source and
 * once for a BGRA source, and the feature counts as usable if either format passes. Each format
 * probe uploads a synthetic pattern and upscales it from 640x360 to 1280x720 twice through one
 * scaler, first with enhancement off and then on. DispatchReadAsync reads each result back, and
 * HasPicture and Difference judge the two readbacks. Every context call runs inside the optional
 * ID3D11Multithread lock, so it does not interleave with other users of the same immediate
 * context.
 */
using System.Runtime.InteropServices;

using Galnevia.Client.Core;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Galnevia.Client.Rendering;

/// <summary>Checks the claim, so a connection can refuse instead of stopping half way.</summary>
internal static class VideoVendorProbe
{
    /// <summary>
    /// Only OutOfMemoryException escapes; every other failure comes back as a capability with
    /// usable false and a reason.
    /// </summary>
    internal static async Task<VideoVendorCapability> RunAsync(
        VideoVendorDevice graphics)
    {
        // Declared outside the try, so the catch still reports the vendor and mode learnt before a
        // failure.
        var vendor = 0u;
        var mode = VideoUpscaler.Linear;
        try
        {
            using var dxgi = graphics.Device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgi.GetAdapter();
            vendor = adapter.Description.VendorId;
            var selected = VideoVendorExtension.ModeForVendor(vendor);
            // Software devices, devices without the video interface and unmapped vendors are
            // refused before any GPU work, with mode still Off.
            if (!graphics.IsHardware || graphics.Video is null || selected is null)
            {
                return new VideoVendorCapability(mode, false, vendor,
                    "the active GPU has no supported driver video super-resolution extension") { Code = "unsupported_adapter" };
            }
            mode = selected.Value;
            // Checked after mode is set, so the refusal records the mode that would have been
            // tried.
            if (graphics.IsRemoved)
            {
                return new VideoVendorCapability(mode, false, vendor,
                    "the graphics device was removed before the driver probe") { Code = "device_removed" };
            }
            // Both formats always run, even when NV12 passes, so the result carries both flags and
            // the larger of each difference statistic. When neither passes, the code is
            // accepted_no_effect if either probe reported it and otherwise the NV12 code, so NV12
            // probe_failed with BGRA accepted_no_effect gives accepted_no_effect.
            var nv12 = await ProbeFormatAsync(graphics, mode, true).ConfigureAwait(false);
            var bgra = await ProbeFormatAsync(graphics, mode, false).ConfigureAwait(false);
            var usable = nv12.Usable || bgra.Usable;
            return new VideoVendorCapability(mode, usable, vendor,
                usable ? string.Empty : $"NV12: {nv12.Reason}; BGRA: {bgra.Reason}",
                Math.Max(nv12.DifferentPixels, bgra.DifferentPixels),
                Math.Max(nv12.MeanDifference, bgra.MeanDifference),
                bgra.Usable, nv12.Usable)
            {
                Code = usable
                    ? string.Empty
                    : (nv12.Code == "accepted_no_effect" || bgra.Code == "accepted_no_effect" ? "accepted_no_effect" : nv12.Code),
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // This result sets no Code.
            return new VideoVendorCapability(mode, false, vendor,
                $"driver video super-resolution probe failed: {ex.Message}");
        }
    }

    private static async Task<(bool Usable, int DifferentPixels,
        double MeanDifference, string Reason, string Code)> ProbeFormatAsync(
        VideoVendorDevice graphics, VideoUpscaler mode, bool nv12)
    {
        try
        {
            // A fixed 2x upscale in each dimension.
            var input = new Size(640, 360);
            var output = new Size(1280, 720);
            using var scaler = new VideoVendorScaler(graphics, false);
            // The NV12 texture gets the Decoder bind flag; the BGRA texture is bound as a shader
            // resource and render target.
            using var source = graphics.Device.CreateTexture2D(nv12
                    ? Format.NV12
                    : Format.B8G8R8A8_UNorm,
                (uint)input.Width, (uint)input.Height, 1, 1,
                bindFlags: nv12 ? BindFlags.Decoder : BindFlags.ShaderResource | BindFlags.RenderTarget);
            var pixels = nv12 ? Nv12Pattern(input.Width, input.Height) : Pattern(input.Width, input.Height);
            using (var multithread = graphics.Context.QueryInterfaceOrNull<ID3D11Multithread>())
            {
                multithread?.Enter();
                try
                {
                    // The row pitch is the width times the bytes per sample: 640 for NV12 luma,
                    // whose interleaved chroma rows share that pitch, and 2560 for BGRA.
                    graphics.Context.UpdateSubresource(pixels, source, 0,
                        (uint)(input.Width * (nv12 ? 1 : 4)));
                }
                finally { multithread?.Leave(); }
            }
            var parameters = new VideoVendorInput(nv12, 0, 0, 0, false, false);
            // Both passes use the same source, scaler and parameters and differ only in enable, so
            // any pixel change comes from the enhancement.
            var baseline = await DispatchReadAsync(graphics,
                scaler, source, input, output, mode, false, parameters).ConfigureAwait(false);
            var enhanced = await DispatchReadAsync(graphics,
                scaler, source, input, output, mode, true, parameters).ConfigureAwait(false);
            // A flat, black or transparent readback is rejected before the comparison, so a blank
            // output cannot count as an effect.
            if (!HasPicture(baseline) || !HasPicture(enhanced))
            {
                return (false, 0, 0, "the driver returned an empty or invalid picture", "invalid_picture");
            }
            var (different, mean) = Difference(baseline, enhanced);
            // For a 1280x720 readback, baseline.Length is 3,686,400, so fewer than 3,686 changed
            // colour bytes, or a mean change below 0.05 per colour byte, counts as no effect.
            return different < baseline.Length / 1000 || mean < 0.05
                ? (false, different, mean,
                    "accepted but produced the same pixels; driver policy may disable video SR", "accepted_no_effect")
                : (true, different, mean, string.Empty, string.Empty);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A lost device maps to device_removed, so RunAsync can report it apart from other
            // failures.
            return (false, 0, 0, error.Message,
                error is GraphicsDeviceLostException ? "device_removed" : "probe_failed");
        }
    }

    /// <summary>
    /// Builds an NV12 buffer of 1.5 bytes per pixel, which is 345,600 bytes for 640x360. The luma
    /// plane is a checkerboard of 3x3 squares alternating between 196 and 52, and the chroma plane
    /// is filled with the neutral value 128.
    /// </summary>
    internal static byte[] Nv12Pattern(int width, int height)
    {
        // checked turns an overflowing size into an OverflowException, which the probe's catch
        // reports as probe_failed.
        var pixels = new byte[checked(width * height * 3) / 2];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                pixels[y * width + x] = (byte)(((x / 3 + y / 3) & 1) == 0 ? 196 : 52);
            }
        }
        pixels.AsSpan(width * height).Fill(128);
        return pixels;
    }

    /// <summary>
    /// Builds a BGRA buffer with the same checkerboard. Blue ramps with x and green with y, both
    /// wrapping at 256, and red is 245 on grid lines. For example, at x=64, y=5 the checker is 196,
    /// blue is (196+192)&amp;255=132, green is 206, and red is 245 because x%64 is 0.
    /// </summary>
    internal static byte[] Pattern(int width, int height)
    {
        var pixels = new byte[checked(width * height * 4)];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var offset = (y * width + x) * 4;
                var checker = ((x / 3 + y / 3) & 1) == 0 ? 196 : 52;
                pixels[offset] = (byte)((checker + x * 3) & 255);
                pixels[offset + 1] = (byte)((checker + y * 2) & 255);
                pixels[offset + 2] = (byte)((((x % 64) < 3) || ((y % 32) < 2)) ? 245 : checker);
                pixels[offset + 3] = 255;
            }
        }
        return pixels;
    }

    /// <summary>
    /// Compares byte by byte and skips every fourth byte, which is alpha in BGRA. Changes of 1 are
    /// tolerated when counting, but they still add to the mean. Mismatched or empty inputs give
    /// (0,0), which ProbeFormatAsync treats as no effect.
    /// </summary>
    internal static (int DifferentPixels, double MeanDifference) Difference(
        byte[] baseline, byte[] enhanced)
    {
        if (baseline.Length != enhanced.Length || baseline.Length == 0)
        {
            return (0, 0);
        }
        long total = 0;
        var different = 0;
        for (var index = 0; index < baseline.Length; index++)
        {
            if ((index & 3) == 3)
            {
                continue;
            }
            var distance = Math.Abs(baseline[index] - enhanced[index]);
            if (distance > 1)
            {
                different++;
            }
            total += distance;
        }
        // The mean is over colour bytes only: for 1280x720 that is 921,600 pixels times 3, or
        // 2,764,800.
        var colourValues = baseline.Length / 4 * 3;
        return (different, (double)total / colourValues);
    }

    /// <summary>
    /// Requires whole pixels that are all opaque, a spread of more than 64 in unweighted luma, and
    /// an average luma strictly between 16 and 239. A uniform grey readback has a spread of 0 and
    /// fails.
    /// </summary>
    internal static bool HasPicture(byte[] pixels)
    {
        if (pixels.Length < 4 || (pixels.Length & 3) != 0)
        {
            return false;
        }
        var minimum = 255;
        var maximum = 0;
        long total = 0;
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            if (pixels[offset + 3] != 255)
            {
                return false;
            }
            var luma = (pixels[offset] + pixels[offset + 1] + pixels[offset + 2]) / 3;
            minimum = Math.Min(minimum, luma);
            maximum = Math.Max(maximum, luma);
            total += luma;
        }
        var average = (double)total / (pixels.Length / 4);
        return maximum - minimum > 64 && average > 16 && average < 239;
    }

    /// <summary>
    /// Runs one scaler dispatch, copies the result into a CPU-readable staging texture and then
    /// polls an event query. The lock is held only per poll, and the loop waits about 2 ms between
    /// polls for up to two seconds.
    /// </summary>
    internal static async Task<byte[]> DispatchReadAsync(
        VideoVendorDevice graphics, VideoVendorScaler scaler, ID3D11Texture2D source,
        Size input, Size output, VideoUpscaler mode, bool enable, VideoVendorInput parameters)
    {
        ID3D11Texture2D? destination = null;
        ID3D11Query? query = null;
        ID3D11Multithread? multithread = null;
        try
        {
            // Staging with CPU read access is needed for Map, and such a texture cannot be a
            // pipeline target, so the processed texture is copied into it.
            var description = new Texture2DDescription
            {
                Width = (uint)output.Width,
                Height = (uint)output.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read
            };
            destination = graphics.Device.CreateTexture2D(description);
            query = graphics.Device.CreateQuery(new QueryDescription(QueryType.Event));
            multithread = graphics.Context.QueryInterfaceOrNull<ID3D11Multithread>();
            multithread?.Enter();
            try
            {
                // A refusal becomes an InvalidOperationException, which the format probe reports
                // as probe_failed.
                if (!scaler.TryDispatch(source, input, output, mode, enable, out var processed, out var reason,
                        parameters))
                {
                    throw new InvalidOperationException(reason);
                }
                // CopyResource needs matching dimensions and compatible formats, so the scaler's
                // output must be an output-sized BGRA texture.
                graphics.Context.CopyResource(destination, processed);
                // The event query marks the point after the copy. Flush submits the work, because
                // later polls pass DoNotFlush.
                graphics.Context.End(query);
                graphics.Context.Flush();
            }
            finally { multithread?.Leave(); }
            var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            while (System.Diagnostics.Stopwatch.GetElapsedTime(timestamp) < TimeSpan.FromSeconds(2))
            {
                multithread?.Enter();
                try
                {
                    // With no data buffer, GetData returns 0 once the GPU has passed the query and
                    // 1 while it is still pending.
                    var state = graphics.Context.GetData(query, IntPtr.Zero, 0, AsyncGetDataFlags.DoNotFlush);
                    if (state.Failure)
                    {
                        throw new InvalidOperationException(
                            $"the driver probe query returned 0x{state.Code:X8}");
                    }
                    if (state.Code == 0)
                    {
                        // DoNotWait cannot stall here, because the query shows that the copy has
                        // finished.
                        var mapped = graphics.Context.Map(destination, 0, MapMode.Read,
                            MapFlags.DoNotWait);
                        try
                        {
                            var pixels = new byte[checked(output.Width * output.Height * 4)];
                            for (var y = 0; y < output.Height; y++)
                            {
                                // RowPitch can exceed width*4 because of padding, so rows are
                                // copied one by one into a tightly packed array.
                                Marshal.Copy(mapped.DataPointer + checked(y * (int)mapped.RowPitch),
                                    pixels, y * output.Width * 4, output.Width * 4);
                            }
                            return pixels;
                        }
                        finally { graphics.Context.Unmap(destination, 0); }
                    }
                }
                finally { multithread?.Leave(); }
                // Device removal is checked between polls, outside the lock, and ends the wait at
                // once instead of running out the timeout.
                if (graphics.IsRemoved)
                {
                    throw new GraphicsDeviceLostException(
                        "the graphics device was removed during the driver probe");
                }
                await Task.Delay(2).ConfigureAwait(false);
            }
            throw new TimeoutException(
                "the driver video super-resolution probe did not complete within two seconds");
        }
        finally
        {
            // Released on every path, including a timeout or a throw from the dispatch.
            multithread?.Dispose();
            query?.Dispose();
            destination?.Dispose();
        }
    }
}
