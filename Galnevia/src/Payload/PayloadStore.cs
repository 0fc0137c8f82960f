/*
 * What the drivers and programs this executable carries hold, as the client's windows ask: the
 * setup window tells what a preparation changes, and a microphone cable is only among the changes
 * when this build carries one. The codec libraries are bound from the folder beside the program,
 * or else from the folder this build carries, unpacked into the folder of the copy.
 */
using Galnevia.Client.Updates;
using Galnevia.Host.Service.Setup.Payload;
using Galnevia.Media;
using Galnevia.Payload;

namespace Galnevia.Client.Payload;

/// <summary>The payloads embedded in this build.</summary>
internal static class PayloadStore
{
    /// <summary>Whether this build carries the driver of a microphone cable.</summary>
    public static bool CarriesCable => EmbeddedPayloads.Has("cable");

    /// <summary>
    /// Binds the codec libraries (FFmpeg) once: from <see cref="FfmpegLoader.DefaultDirectory"/> where it is
    /// there, else from the folder this build carries, unpacked into <see cref="AppCopy.Directory"/> unless
    /// an earlier start put it there already.
    /// </summary>
    /// <exception cref="FfmpegLoadException">The libraries are absent, of another version or cannot be bound.</exception>
    public static void LoadCodec()
    {
        if (FfmpegLoader.IsLoaded)
        {
            return;
        }

        var folder = FfmpegLoader.DefaultDirectory;
        if (!Directory.Exists(folder) && EmbeddedPayloads.Has("ffmpeg"))
        {
            folder = Path.Combine(AppCopy.Directory, "ffmpeg");
            if (!Directory.Exists(folder))
            {
                using var zip = EmbeddedPayloads.Open("ffmpeg");
                PayloadUnpacker.Unpack(zip, folder, "ffmpeg");
            }
        }

        FfmpegLoader.Load(folder);
    }
}
