/*
 * Renders one mailbox picture into a byte array instead of a window. One route draws with Direct2D
 * onto a texture of a given card and reads it back through a staging texture; the other uses a
 * software Direct2D target over a WIC bitmap. Both build a FrameDrawer, upload the picture and
 * draw it at the requested size. Only the card route prepares upscaling and reports the processing
 * snapshot. The result is an OffscreenImage of BGRA bytes with a stride.
 */
using System;
using System.Drawing;
using Galnevia.Client.Core;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.WIC;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Galnevia.Client.Rendering;

/// <summary>
/// A frame rendered off screen into memory, for callers other than a visible window.
/// 
/// Two routes give the picture:
/// 
/// <list type="bullet">
/// <item><see cref="RenderOnDevice"/> draws onto a texture on a graphics card and reads it back.</item>
/// <item><see cref="Render(in FrameLease, Size)"/> draws in software into a bitmap in system memory.</item>
/// </list>
/// </summary>
internal static class OffscreenSurface
{
    public static OffscreenImage Render(FrameMailbox mailbox, Size surface)
    {
        var picture = default(FrameLease);
        // Passing 0 as the last drawn number asks for whatever picture the mailbox holds; the
        // lease is released after drawing.
        if (!mailbox.TryAcquire(0, out picture))
            throw new InvalidOperationException("The mailbox holds no picture.");
        using (picture)
            return Render(in picture, surface);
    }

    /// <summary>Draw and copy through a texture on one graphics card.</summary>
    public static OffscreenImage RenderOnDevice(
        GraphicsInstance graphics,
        in FrameLease picture,
        Size surface,
        VideoUpscaler upscaler = VideoUpscaler.Linear,
        Action<VideoProcessingSnapshot>? processing = null)
    {
        // Draw onto a texture, then copy it to a staging texture the processor can read.
        using var output = graphics.Device.CreateTexture2D(
            Format.B8G8R8A8_UNorm,
            (uint)surface.Width,
            (uint)surface.Height,
            1,
            1,
            bindFlags: BindFlags.RenderTarget | BindFlags.ShaderResource);
        // The texture is opened as a DXGI surface so that a Direct2D context on the same card can
        // draw into it.
        using (var draw = output.QueryInterface<IDXGISurface>())
        using (var device = graphics.Direct2DDevice.CreateDeviceContext(DeviceContextOptions.None))
        using (var drawer = new FrameDrawer(graphics))
        {
            // Target together with CannotDraw makes the bitmap a draw target only, and its alpha
            // is ignored.
            var properties = new BitmapProperties1(
                new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore),
                96,
                96,
                BitmapOptions.Target | BitmapOptions.CannotDraw);
            using var target = device.CreateBitmapFromDxgiSurface(draw, properties);
            device.Target = target;
            // The upload comes before the upscaler is set and Prepare runs, so Prepare works on
            // this picture at the output size.
            drawer.Upload(device, in picture);
            drawer.Upscaler = upscaler;
            drawer.Prepare(device, surface);
            // The snapshot is reported after Prepare and before the draw.
            processing?.Invoke(drawer.VideoProcessing!);
            device.BeginDraw();
            drawer.Draw(device, surface);
            var result = device.EndDraw();
            // The target is detached before the context and the bitmap are disposed.
            device.Target = null;
            if (result.Failure)
                throw new InvalidOperationException($"Direct2D failed to draw onto a texture (0x{result.Code:X8}).");
        }

        var description = new Texture2DDescription
        {
            Width = (uint)surface.Width,
            Height = (uint)surface.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
            BindFlags = BindFlags.None
        };
        using var staging = graphics.Device.CreateTexture2D(description);
        // CopyResource needs matching size and format, which the two textures share.
        graphics.Context.CopyResource(staging, output);
        var mapped = graphics.Context.Map(staging, 0, MapMode.Read, MapFlags.None);
        try
        {
            // Rows are copied one at a time because RowPitch may be wider than the picture: at
            // width 100 each output row holds 400 bytes, taken from the start of each mapped row
            // whatever its pitch.
            var pixels = new byte[surface.Width * 4 * surface.Height];
            for (var row = 0; row < surface.Height; row++)
            {
                // The span covers the first row+1 rows of the mapping, and the slice picks this
                // row's visible bytes.
                var source = mapped.AsSpan((int)mapped.RowPitch * (row + 1)).Slice((int)mapped.RowPitch * row, surface.Width * 4);
                source.CopyTo(pixels.AsSpan(row * surface.Width * 4));
            }
            return new OffscreenImage(pixels, surface.Width, surface.Height, surface.Width * 4);
        }
        finally
        {
            // Unmapped even when copying throws.
            graphics.Context.Unmap(staging, 0);
        }
    }

    public static OffscreenImage Render(in FrameLease picture, Size surface)
    {
        // Software route: a single-threaded factory and a software render target over a
        // premultiplied BGRA WIC bitmap. No upscaling is set or prepared here.
        using var imaging = new IWICImagingFactory();
        using var output = imaging.CreateBitmap((uint)surface.Width, (uint)surface.Height, PixelFormat.Format32bppPBGRA, BitmapCreateCacheOption.CacheOnLoad);
        using var factory = D2D1.D2D1CreateFactory<ID2D1Factory>(FactoryType.SingleThreaded, DebugLevel.None);
        var targetProperties = new RenderTargetProperties(
            RenderTargetType.Software,
            new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
            96,
            96,
            RenderTargetUsage.None,
            Vortice.Direct2D1.FeatureLevel.Default);
        using var target = factory.CreateWicBitmapRenderTarget(output, targetProperties);
        using (var drawer = new FrameDrawer(null))
        {
            drawer.Upload(target, in picture);
            target.BeginDraw();
            drawer.Draw(target, surface);
            var result = target.EndDraw();
            if (result.Failure)
                throw new InvalidOperationException($"Direct2D failed to draw off screen (0x{result.Code:X8}).");
            // The stride comes from the lock, so rows keep any padding WIC puts after width × 4
            // bytes.
            using var pixelsLock = output.Lock(BitmapLockFlags.Read);
            var pixels = pixelsLock.GetDataPointer();
            return new OffscreenImage(pixels.ToArray(), surface.Width, surface.Height, (int)pixelsLock.Stride);
        }
    }
}

/// <summary>A frame rendered off screen: four bytes per pixel in BGRA order, rows <see cref="Stride"/> bytes apart.</summary>
internal sealed class OffscreenImage(byte[] pixels, int width, int height, int stride)
{
    public byte[] Pixels { get; } = pixels;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Stride { get; } = stride;

    public (byte B, byte G, byte R, byte A) PixelAt(int x, int y)
    {
        // Example: with Stride 400, x 2 and y 1 the offset is 408, and the bytes come out as B, G,
        // R, A in stored order.
        var offset = y * Stride + x * 4;
        return (Pixels[offset], Pixels[offset + 1], Pixels[offset + 2], Pixels[offset + 3]);
    }
}
