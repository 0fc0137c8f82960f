/*
 * Checks that H.264 decoding on the graphics card gives pictures with the right colours, and that
 * decoding follows the device when it is replaced or taken away. Each check encodes a keyframe of
 * four flat colour quadrants, decodes it through the shared graphics device source, and inspects
 * the decoder's state, its log and the resulting texture. Pictures are drawn through a frame
 * mailbox, either into an offscreen image read back pixel by pixel or into a real session window.
 * Where the machine has no device or no decoding card, a check adds a note and returns rather than
 * failing, so the result does not depend on the hardware.
 */
using System.Runtime.InteropServices;
using Galnevia.Client.Core;
using Galnevia.Client.Payload;
using Galnevia.Client.Rendering;
using Galnevia.Client.UI;
using Galnevia.Media;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Decoding on the graphics card, checked against pictures someone can read rather than
/// against some other decoding of the same bytes: a picture whose four quadrants are
/// flat colours is encoded, decoded on the card, fit into the window's image and read
/// back, with the value the very pixels came from. Whether the card and the pipeline
/// around it can be had must be clear wherever this runs; what counts as an outcome must
/// not change between machines and must be reproducible (TESTING.markdown).
/// </summary>
internal static class HardwareDecodingChecks
{
    private const int Width = 320;
    private const int Height = 240;

    /// <summary>
    /// Returns early with a note when there is no device, or when there is a device but it cannot
    /// decode; otherwise every step below must pass.
    /// </summary>
    public static void DeviceDecoderAndColours()
    {
        PayloadStore.LoadCodec();
        Expect.True(FfmpegLoader.IsLoaded, "the codec libraries are loaded");

        var graphics = GraphicsDevice.Shared.Current;
        if (graphics is null)
        {
            Notes.Add("no Direct3D 11 device could be made here (" + GraphicsDevice.Shared.Failure + "); decoding on " +
                      "the graphics card was not tried");
            return;
        }
        // A device can exist while decoding on it is refused, which is why this is checked
        // separately from Current and has its own reason.
        if (!GraphicsDevice.Shared.TryGetDevice(out var device, out var why))
        {
            Notes.Add("decoding on the graphics card is not possible here (" + why + "); it was not tried");
            return;
        }

        var keyframe = QuadrantsKeyframe();

        // What the decoder says about itself goes onto the log the interactive client
        // gives it; here it is kept, because the log is how somebody looks into a decoder
        // running on somebody else's machine.
        var said = new List<string>();
        // The log callback collects the decoder's messages so the check can later test what the
        // first one says.
        using var decoder = new FallbackH264Decoder(GraphicsDevice.Shared, said.Add);

        // Checked before any unit is decoded, so it shows whether the card was taken when the
        // decoder was opened.
        Expect.True(decoder.IsHardware, graphics.AdapterName + " can decode and the decoder works in software: " +
                                        decoder.Description);

        // A null picture throws rather than failing an expectation, because every later step needs
        // the frame.
        using var frame = decoder.Decode(keyframe, 1) ??
                          throw new SelfCheckException("the decoder on " + graphics.AdapterName + " gave no picture " +
                                                       "for the keyframe: " + decoder.Description);
        // A keyframe is decoded with no reference picture, and with no change of the
        // stream's parameters it is therefore decoded in exactly the way every other one
        // is. "Around it", decoding of the following pictures on another path, is what a
        // change would be used for, and there is no way to cause one here from outside
        // the decoder, so it cannot be shown here.
        Expect.True(decoder.IsHardware, "the decoder gave up the card for the first keyframe: " +
                                        decoder.Description);
        Expect.True(frame.IsTexture, "the picture is a texture on the card");
        Expect.Equal(Width, frame.Width, "width of the decoded picture");
        Expect.Equal(Height, frame.Height, "height of the decoded picture");
        Expect.Contains(decoder.Description, graphics.AdapterName, "the decoder names the card it works on");
        // Compares raw device pointers: the texture must belong to the same device the windows
        // use, or they could not sample it without a copy.
        Expect.Equal(graphics.DevicePointer, frame.Texture!.Device,
            "the picture is on the device of the windows");

        // The texture the decoder left the picture in is the one the window can read.
        Marshal.AddRef(frame.Texture.Texture);
        using (var onTheCard = new ID3D11Texture2D(frame.Texture.Texture))
        {
            var description = onTheCard.Description;
            Expect.True(description.Format == Format.NV12, "the texture of the decoder is NV12");
            Expect.Equal(frame.Texture.TextureWidth, (int)description.Width,
                "the width of the texture is the one the decoder names");
            Expect.Equal(frame.Texture.TextureHeight, (int)description.Height,
                "the height of the texture is the one the decoder names");
            Expect.True(description.BindFlags.HasFlag(BindFlags.Decoder) &&
                        description.BindFlags.HasFlag(BindFlags.ShaderResource),
                $"the texture of the decoder can be decoded into and read by a shader ({description.BindFlags})");
        }

        // The full picture is drawn at 640x480, so the quadrant centres it samples are (160,120),
        // (480,120), (160,360) and (480,360).
        DrawAndCheck(graphics, frame, Width, Height, "the whole picture");

        // Less than the decoded picture is shown: the picture is cut to an odd, smaller
        // visible size, and the quadrants must still come out where they belong.
        using var cut = frame.WithVisibleSize(318, 238);
        // With 318x238 the image is 636x476 and the sample points move to (159,119), (477,119),
        // (159,357) and (477,357), which tests that the visible size rather than the texture size
        // decides the placing.
        DrawAndCheck(graphics, cut, 318, 238, "the picture cut to an odd size");

        // The first message is the one the decoder wrote on opening; later messages would come
        // from reopening.
        Expect.Contains(said[0], "Direct3D 11", "the log says what the decoder runs on");
        Notes.Add("decoded on " + graphics.AdapterName);
    }

    /// <summary>
    /// The two demands, all at once: a device that has been replaced does
    /// not leave the window with nothing to draw on, and the decoder follows to the new
    /// device and says so on its log.
    /// </summary>
    public static void AReplacedDeviceIsFollowedByTheDecoderAndTheWindow()
    {
        PayloadStore.LoadCodec();

        var graphics = GraphicsDevice.Shared.Current;
        // This check needs a card that decodes, not just a device, because it follows the decoder
        // onto the replacement.
        if (graphics is null || !graphics.CanDecode)
        {
            Notes.Add("no graphics card that decodes here; the replacement of the device was not tried " +
                      "(" + (graphics is null ? "no device could be made" : graphics.AdapterName + " does not decode") +
                      ")");
            return;
        }

        var keyframe = QuadrantsKeyframe();

        using var mailbox = new FrameMailbox();
        // An interactive session window fed from this mailbox, so drawing goes through the same
        // path as a live session.
        using var window = new SessionWindow("self-check", 0, new Size(Width, 180), mailbox,
            new Galnevia.Client.Input.SessionInput(new RecordingRemote()), waitForVerticalBlank: true);

        string? failure = null;
        // Any render failure is recorded and asserted after the replacement, since a failure there
        // would otherwise go unnoticed.
        window.View.RenderFailed += (_, reason) => failure = reason;

        window.PrepareWindowed(new Rectangle(0, 0, 1920, 1040), 0);
        window.CreateHandles();

        var said = new List<string>();
        using var decoder = new FallbackH264Decoder(GraphicsDevice.Shared, said.Add);

        // A picture on the first device, and drawn.
        using var first = decoder.Decode(keyframe, 1) ?? throw new SelfCheckException("the decoder gave no picture for the keyframe");
        Expect.True(first.IsTexture && first.Texture!.Device == graphics.DevicePointer,
            "the first picture is on the first device");
        mailbox.Publish(first, Width, Height, 0);

        // Waiting for the last drawn number to equal the published one ensures this picture was
        // drawn, not an earlier frame.
        Pump.Until(() => window.View.FramesDrawn > 0 && window.View.LastDrawnNumber == mailbox.Published,
            "the picture on the card drawn by the window");

        // Replace the device while the window keeps going.
        GraphicsDevice.Shared.ReportLost(graphics);

        // Taken after the loss, so the wait below needs a draw that happened on or after the
        // replacement.
        var drewBefore = window.View.FramesDrawn;

        // The picture of the first device is published again after the device was
        // replaced, and the window must still draw it.
        mailbox.Publish(first, Width, Height, 0);
        first.Dispose();

        Pump.Until(() => window.View.FramesDrawn > drewBefore,
            "the window drawn again on the new device");

        Expect.True(failure is null, "the window does not give up when a device is replaced: " + failure);
        Expect.Equal("swap chain", window.View.RendererSurface,
            "the window is shown through a swap chain of the new device");

        // The decoder asks the source again, and the source has an operational device.
        var replacement = GraphicsDevice.Shared.Current;
        Expect.True(replacement is not null, "there is a device after the first was lost");
        // Each replacement increases the generation by one, so a device of generation 3 is
        // followed by generation 4.
        Expect.Equal(graphics.Generation + 1, replacement!.Generation, "the next device is the next generation");

        // The unit that finds the device replaced is dropped rather than decoded with
        // references someone else's device still holds.
        Expect.True(decoder.Decode(keyframe, 2) is null, "the unit that finds the device replaced gives no picture");
        Expect.True(decoder.IsHardware, "the decoder goes on on the card: " + decoder.Description);

        // The next one is decoded on the new device, and the log says the decoder opened again.
        using var on = decoder.Decode(keyframe, 3) ??
                 throw new SelfCheckException($"the decoder gave no picture on the new device: {decoder.Description}");
        Expect.True(on.IsTexture && on.Texture!.Device == replacement.DevicePointer,
            "the picture is on the new device");
        // Exactly two messages are expected: the one from opening and the one from reopening on
        // the new device.
        Expect.True(said.Count == 2 && said[1].Contains("replaced", StringComparison.Ordinal),
            "the log says that the decoder opened again: " + string.Join(" | ", said));

        mailbox.Publish(on, Width, Height, 0);
        Pump.Until(() => window.View.LastDrawnNumber == mailbox.Published,
            "the picture on the new device drawn by the window");

        on.Dispose();
    }

    /// <summary>
    /// What the ending looks like from the window's side: a window that cannot
    /// show the pictures of the card any more ends the decoding on it, a decoder that is
    /// already running goes on in software with its reason, and a decoder opened while
    /// the card is withdrawn is not offered it.
    /// </summary>
    public static void AWindowThatCannotShowThePicturesOfTheCardEndsTheDecoding()
    {
        PayloadStore.LoadCodec();

        var graphics = GraphicsDevice.Shared.Current;
        if (graphics is null || !graphics.CanDecode)
        {
            Notes.Add("no graphics card that decodes here; the end of the decoding on the card was not tried");
            return;
        }

        var keyframe = QuadrantsKeyframe();
        using var decoder = new FallbackH264Decoder(GraphicsDevice.Shared);

        // The first picture is disposed before decoding is disabled, so nothing from the card is
        // held during the disabled scope.
        using (var first = decoder.Decode(keyframe, 1))
            Expect.True(first is not null && first.IsTexture && decoder.IsHardware, "the first picture is made on the card: " + decoder.Description);

        // Decoding is disabled only for the duration of this using block; disposing the returned
        // object enables it again.
        using (GraphicsDevice.Shared.DisableDecoding("the window could not take a swap chain"))
        {
            // This keyframe is decoded and not thrown away - it is what the session would
            // want now - only delivered in main memory instead of as a texture: it has no
            // reference pictures here, so throwing it away would just be asking for a
            // keyframe nothing has lost.
            using (var second = decoder.Decode(keyframe, 2) ?? throw new SelfCheckException("the keyframe that found the card gone was not decoded in software: " + decoder.Description))
            {
                Expect.True(!second.IsTexture && !decoder.IsHardware, "the picture is in memory and the decoder works in software");
                Expect.Contains(decoder.Description, "could not take a swap chain", "the decoder says why");

                // And the card is not offered again: a decoder opened now still works in software.
                using var third = new FallbackH264Decoder(GraphicsDevice.Shared);
                Expect.True(!third.IsHardware, "a decoder opened now works in software: " + third.Description);
            }
        }

        // Once the decoding is no longer disabled, a decoder opened after that takes the
        // card again.
        using var decoderAgain = new FallbackH264Decoder(GraphicsDevice.Shared);
        Expect.True(decoderAgain.IsHardware, "once the window can show them, a new decoder works on the card again: " +
                                              decoderAgain.Description);
    }

    /// <summary>
    /// An AVC access unit with a keyframe, made by the codec the client decodes with -
    /// decoding on the card was never about which encoder made a unit, only about what
    /// it looks like once it is.
    /// </summary>
    private static byte[] QuadrantsKeyframe()
    {
        // Encodes at 30 frames per second with the named libopenh264 encoder, at the same size the
        // checks expect back.
        using var encoder = new FfmpegH264Encoder(new VideoEncoderOptions(Width, Height, 30, 2000, "libopenh264"));
        using var source = VideoFrame.Create(Width, Height, 1);
        // The pattern is laid out with the frame's stride, so padding at the end of each row is
        // respected.
        TestPatterns.Quadrants(Width, Height, source.Stride).CopyTo(source.Pixels);

        // No keyframe is forced; the check relies on the first encoded picture being a keyframe
        // and throws if it is empty or not one.
        using var unit = encoder.Encode(source, forceKeyframe: false);
        if (unit is null || unit.Length == 0 || !unit.IsKeyframe)
            throw new SelfCheckException("the encoder " + encoder.EncoderName + " gave no keyframe for the first picture");
        return unit.Span.ToArray();
    }

    /// <summary>
    /// A decoded picture drawn exactly the way a session frame is drawn - through the
    /// mailbox and the lease, since the picture is a texture - and read back, struck
    /// against the colours encoded: the table, the placing, the stride and the sampling
    /// that converts, all at once.
    /// </summary>
    private static void DrawAndCheck(GraphicsInstance graphics, VideoFrame picture, int width, int height,
        string what)
    {
        FrameLease lease = default;
        // A mailbox of its own, so the check does not depend on any window.
        using var mailbox = new FrameMailbox();
        mailbox.Publish(picture, width, height, 0);
        Expect.True(mailbox.TryAcquire(0, out lease), $"{what}: the picture is in the mailbox");

        using (lease)
        {
            // A lease that is not a texture would mean the picture was copied into main memory.
            Expect.True(lease.IsTexture, $"{what}: the mailbox kept the picture on the card, without a copy");

            // Drawn at twice the size with plain linear scaling; the sample points lie at the centres
            // of the quadrants, well away from the boundaries where scaling blends neighbouring
            // colours.
            var image = OffscreenSurface.RenderOnDevice(graphics, lease,
                new Size(width * 2, height * 2), VideoUpscaler.Linear);

            ExpectColor(image, width / 2, height / 2, TestPatterns.TopLeft, $"{what}: top left quadrant");
            ExpectColor(image, width * 3 / 2, height / 2, TestPatterns.TopRight, $"{what}: top right quadrant");
            ExpectColor(image, width / 2, height * 3 / 2, TestPatterns.BottomLeft, $"{what}: bottom left quadrant");
            ExpectColor(image, width * 3 / 2, height * 3 / 2, TestPatterns.BottomRight, $"{what}: bottom right quadrant");

            // Item4 is the alpha channel; only the top left sample is checked for opacity.
            Expect.Equal((byte)255, image.PixelAt(width / 2, height / 2).Item4, $"{what}: the picture is opaque");
        }
    }

    private static void ExpectColor(OffscreenImage image, int x, int y,
        (byte Blue, byte Green, byte Red) expected, string what)
    {
        // Alpha is ignored here; only the three colour channels are compared.
        var (blue, green, red, _) = image.PixelAt(x, y);
        // Each channel may be off by up to 6, so with an expected red of 200 the value 194 passes
        // and 193 fails.
        if (Math.Abs(blue - expected.Blue) > 6 || Math.Abs(green - expected.Green) > 6 ||
            Math.Abs(red - expected.Red) > 6)
        {
            throw new SelfCheckException(
                $"{what}: at ({x},{y}) expected B{expected.Blue} G{expected.Green} R{expected.Red} (+/-6), got B{blue} G{green} R{red}");
        }
    }
}
