/*
 * Encodes and decodes one 320 by 240 test picture and fails the self-check, through Expect or
 * SelfCheckException, at the first step that does not hold. The libraries are loaded and checked
 * before any encoder or decoder is made.
 */
using System.Buffers;
using Galnevia.Client.Payload;
using Galnevia.Media;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Proof that the codec libraries load and work, with no display and no connection: one picture goes
/// through the OpenH264 encoder and back through the decoder.
/// </summary>
internal static class CodecChecks
{
    private const int Width = 320;
    private const int Height = 240;

    /// <summary>
    /// The codec libraries are loaded, one picture of four coloured quadrants is encoded, which must give
    /// a keyframe, and that keyframe is decoded as it is; each quadrant must come back in its place and
    /// its colour.
    /// </summary>
    public static void CodecRoundTrip()
    {
        PayloadStore.LoadCodec();
        Expect.True(FfmpegLoader.IsLoaded, "the codec libraries are loaded");
        using var encoder = new FfmpegH264Encoder(new VideoEncoderOptions(Width, Height, 30, 2_000, "libopenh264"));
        using var frame = VideoFrame.Create(Width, Height, 1);
        TestPatterns.Quadrants(Width, Height, frame.Stride).CopyTo(frame.Pixels);
        // A null, empty or non-key unit stops the check here, because decoding has to start from a
        // keyframe.
        using var unit = encoder.Encode(frame, false);
        if (unit is null || unit.Length == 0 || !unit.IsKeyframe)
        {
            throw new SelfCheckException("the encoder " + encoder.EncoderName + " gave no keyframe for the first picture");
        }
        using var decoder = new FfmpegH264Decoder(new VideoFramePool(8));
        // A missing picture becomes a self-check failure here rather than a null reference further
        // down.
        using var picture = decoder.Decode(unit.Span, 1) ?? throw new SelfCheckException("the decoder gave no picture for the keyframe of " + encoder.EncoderName);
        Expect.Equal(Width, picture.Width, "width of the decoded picture");
        Expect.Equal(Height, picture.Height, "height of the decoded picture");
        // Each sample is the centre of a quadrant, away from the colour edges: (80, 60), (240,
        // 60), (80, 180) and (240, 180).
        ExpectColor(picture, Width / 4, Height / 4, TestPatterns.TopLeft, "top left quadrant");
        ExpectColor(picture, Width * 3 / 4, Height / 4, TestPatterns.TopRight, "top right quadrant");
        ExpectColor(picture, Width / 4, Height * 3 / 4, TestPatterns.BottomLeft, "bottom left quadrant");
        ExpectColor(picture, Width * 3 / 4, Height * 3 / 4, TestPatterns.BottomRight, "bottom right quadrant");
    }

    /// <summary>
    /// One pixel of the decoded picture, in BGRA. The encoder and the decoder may round the colours
    /// differently, so the tolerance is wide; what is tested is that each quadrant came out in its own
    /// place and as its own colour.
    /// </summary>
    private static void ExpectColor(VideoFrame picture, int x, int y, (byte Blue, byte Green, byte Red) expected, string where)
    {
        // Each pixel takes four bytes, so x = 80 reads bytes 320 to 323 of the row; the fourth
        // byte is not compared, and each channel may be off by up to 24.
        var pixel = picture.GetRow(y).Slice(x * 4, 4);
        Expect.Near(expected.Blue, pixel[0], 24, $"blue in the {where}");
        Expect.Near(expected.Green, pixel[1], 24, $"green in the {where}");
        Expect.Near(expected.Red, pixel[2], 24, $"red in the {where}");
    }
}
