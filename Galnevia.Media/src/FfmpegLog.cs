/*
 * Keeps FFmpeg's warning, error and fatal messages in a process-wide ring of the last 64 formatted
 * lines. A caller takes Mark() before an FFmpeg call and Describe() afterwards to append up to six
 * of the newest lines logged since then to its error. The native callback and the readers share
 * the ring, the count and the prefix state under one lock.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Galnevia.Media;

/// <summary>
/// Keeps FFmpeg's recent warnings and errors, so a failed call can be reported
/// together with what FFmpeg logged about it. The callback keeps the last lines
/// in a ring and Since() extracts the ones logged after a mark.
/// </summary>
internal static unsafe class FfmpegLog
{
    const int Capacity = 64;          // messages kept in the ring
    const int LineSize = 1024;        // av_log_format_line2 cap, incl. NUL

    static readonly object Gate = new();
    static readonly string[] Ring = new string[Capacity];
    static av_log_set_callback_callback? _callback; // must outlive every call
    static long _count;
    static int _printPrefix = 1;

    public static void Install()
    {
        // Warnings and errors only.
        ffmpeg.av_log_set_level(ffmpeg.AV_LOG_WARNING);
        // Held in a static field so the delegate outlives its native registration and cannot be
        // collected while FFmpeg may still call it.
        _callback = OnMessage;
        ffmpeg.av_log_set_callback(_callback);
    }

    /// <summary>A position in the log; pair it with a call, then Since() that call.</summary>
    public static long Mark()
    {
        lock (Gate) return _count;
    }

    public static IReadOnlyList<string> Since(long mark)
    {
        lock (Gate)
        {
            // _count only grows; with _count 100 and mark 20, first is 36, so the 16 lines already
            // overwritten are skipped.
            var first = Math.Max(mark, _count - Capacity);
            var lines = new List<string>((int)(_count - first));
            for (var i = first; i < _count; i++) lines.Add(Ring[i % Capacity]);
            return lines;
        }
    }

    public static string Describe(long mark)
    {
        var lines = Since(mark);
        return lines.Count == 0
            ? string.Empty
            : " FFmpeg log: " + string.Join(" | ", lines.TakeLast(6));
    }

    static void OnMessage(void* source, int level, string format, byte* arguments)
    {
        try
        {
            if (level > ffmpeg.AV_LOG_WARNING) return;     // 8 fatal, 16 error, 24 warning
            var line = stackalloc byte[LineSize];
            lock (Gate)
            {
                var prefix = _printPrefix;
                // _printPrefix persists across calls because FFmpeg may send one line in pieces;
                // it tells the formatter whether the next piece starts a line that needs the
                // context prefix.
                ffmpeg.av_log_format_line2(source, level, format, arguments, line, LineSize, &prefix);
                _printPrefix = prefix;

                var text = Marshal.PtrToStringUTF8((IntPtr)line)?.Trim();
                if (string.IsNullOrEmpty(text)) return;
                Ring[_count % Capacity] = text;
                _count++;
            }
        }
        catch (Exception)
        {
            // a log callback must never throw into FFmpeg's C code
        }
    }
}
