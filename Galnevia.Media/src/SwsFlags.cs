/*
 * Stands in for the SwsFlags enumeration of the FFmpeg 8 bindings: FFmpeg.AutoGen 7.1.1, the
 * newest version served, has the same scaler flags only as the ffmpeg.SWS_* constants, so the
 * members take their values from those.
 */
using FFmpeg.AutoGen;

namespace Galnevia.Media;

/// <summary>The libswscale scaling flags the converters pass.</summary>
[Flags]
internal enum SwsFlags
{
    SWS_BILINEAR = ffmpeg.SWS_BILINEAR,
}
