/*
 * Turns FFmpeg's negative return codes into text and exceptions. Describe formats av_strerror's
 * message with the code and falls back to the bare number. Check throws VideoCodecException for
 * any negative code.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Galnevia.Media;

internal static unsafe class Ff
{
    public static readonly int Again = ffmpeg.AVERROR(ffmpeg.EAGAIN);

    public static string Describe(int error)
    {
        var text = stackalloc byte[256];
        return ffmpeg.av_strerror(error, text, 256) < 0
            ? $"FFmpeg error {error}"
            : $"{Marshal.PtrToStringUTF8((IntPtr)text)} ({error})";
    }

    public static void Check(int error, string what)
    {
        if (error < 0) throw new VideoCodecException($"{what}: {Describe(error)}");
    }
}
