/*
 * Wraps a video decoder so that every non-empty access unit is written to a dump file before being
 * decoded. Recording is switched on only by a non-blank folder, passed in or read from the
 * environment. The file is created on the first keyframe with a known width. All writer state is
 * guarded by one lock. An I/O-type failure stores its message in Problem and ends recording for
 * good, while decoding goes on. Dispose closes the writer before the inner decoder.
 */
using System.Globalization;
using Galnevia.Media;

namespace Galnevia.Client.Core.Video;

/// <summary>
/// Records every access unit presented to a real player before delegating to the real decoder.
/// Field issues can therefore replay the exact bytes that reached that client window while a lab
/// rotates decoder implementations against the same corpus. Disabled unless the dump folder is set.
/// </summary>
public sealed class RecordingVideoDecoder : IVideoDecoder
{
    /// <summary>
    /// Names the environment variable that holds the dump folder. If it is unset or blank, Wrap
    /// returns the decoder untouched.
    /// </summary>
    public const string EnvironmentVariable = "GALNEVIA_DUMP_STREAM";
    private readonly IVideoDecoder _inner;
    private readonly string _folder;
    private readonly string _label;
    private StreamDumpWriter? _writer;
    private int _width;
    private int _height;
    private bool _ended;
    private readonly object _gate = new();
    /// <summary>
    /// Shared by all instances. Starting at -1 makes the first Interlocked.Increment return 0, then
    /// 1, and so on.
    /// </summary>
    private static int s_sequence = -1;

    private RecordingVideoDecoder(IVideoDecoder inner, string folder, string label)
    {
        _inner = inner;
        _folder = folder;
        _label = label;
    }

    public string? FilePath { get; private set; }
    public string? Problem { get; private set; }
    /// <summary>
    /// Counters and description come straight from the inner decoder; recording adds nothing to
    /// them.
    /// </summary>
    public long FailedAccessUnits => _inner.FailedAccessUnits;
    public long FramesDecoded => _inner.FramesDecoded;
    public string Description => _inner.Description;
    public bool IsHardware => _inner.IsHardware;

    /// <summary>
    /// Wraps the decoder when a dump folder is set and returns it unchanged otherwise. A monitor id
    /// tags the file name; without one a process-wide sequence number is used instead.
    /// </summary>
    public static IVideoDecoder Wrap(IVideoDecoder decoder, int monitorId = -1) =>
        Wrap(decoder, Environment.GetEnvironmentVariable(EnvironmentVariable), monitorId);
    public static IVideoDecoder Wrap(IVideoDecoder decoder, string? folder, int monitorId = -1)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        if (string.IsNullOrWhiteSpace(folder)) return decoder;
        // Monitor 2 gives the label "2". Without an id, concurrent calls still get distinct labels
        // because the increment is atomic.
        var identity = monitorId >= 0 ? monitorId : Interlocked.Increment(ref s_sequence);
        return new RecordingVideoDecoder(decoder, folder.Trim(), identity.ToString(CultureInfo.InvariantCulture));
    }

    public VideoFrame Decode(ReadOnlySpan<byte> accessUnit, long captureTimestampMicros)
    {
        // Recording comes first, so the bytes are on record even when the inner decode throws.
        Record(accessUnit, captureTimestampMicros);
        return _inner.Decode(accessUnit, captureTimestampMicros);
    }

    public void Reset() => _inner.Reset();

    public void Dispose()
    {
        // Taken under the lock so it cannot interleave with Record. Once End sets _ended, later
        // Record calls return early.
        lock (_gate) End();
        _inner.Dispose();
    }

    private void Record(ReadOnlySpan<byte> accessUnit, long timestampMicros)
    {
        if (accessUnit.IsEmpty) return;
        lock (_gate)
        {
            if (_ended) return;
            try
            {
                var summary = StreamDump.Inspect(accessUnit);
                if (_writer is null)
                {
                    // Units before the first keyframe that reports a width are dropped, so a dump
                    // always opens on a keyframe.
                    if (!summary.IsKeyframe || summary.Width == 0) return;
                    Start(summary);
                }
                // A width of 0 means the size is unknown. Size is written only when known and
                // changed, for example 1920x1080 followed by 1280x720; otherwise 0,0 is passed.
                var sizeChanged = summary.Width != 0 && (summary.Width != _width || summary.Height != _height);
                _writer!.Write(accessUnit, timestampMicros, summary.IsKeyframe,
                    sizeChanged ? summary.Width : 0, sizeChanged ? summary.Height : 0);
                if (sizeChanged) (_width, _height) = (summary.Width, summary.Height);
                if (summary.IsKeyframe) _writer.Flush();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                // Only these exception types stop recording. Decoding continues, and any other
                // exception propagates to the caller of Decode.
                Problem = ex.Message;
                End();
            }
        }
    }

    private void Start(AccessUnitSummary first)
    {
        Directory.CreateDirectory(_folder);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // Two monitors opening in the same second must not share one file.
        FileStream file;
        string path;
        // The first try is "stream-2-<stamp>.fvs", then "-2", "-3" and so on. A collision is
        // retried only while the path exists and n < 100. Any other IOException leaves at once and
        // reaches Record's catch.
        for (var n = 1; ; n++)
        {
            path = Path.Combine(_folder, $"stream-{_label}-{stamp}{(n == 1 ? string.Empty : "-" + n)}.fvs");
            try
            {
                file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024);
                break;
            }
            catch (IOException) when (File.Exists(path) && n < 100) { }
        }
        try
        {
            // Size and slice layout come from the first keyframe. Slice count is clamped to
            // 1..255, and the Slices flag is set only when there is more than one slice.
            var header = new StreamDumpHeader(first.Width, first.Height, 0,
                first.Slices > 1 ? StreamDumpFlags.Slices : StreamDumpFlags.None,
                Math.Clamp(first.Slices, 1, 255), "unknown (recorded in a session)");
            _writer = new StreamDumpWriter(file, header, leaveOpen: false);
        }
        catch
        {
            // Closes the handle if the writer cannot be built, then rethrows so Record records the
            // problem.
            file.Dispose();
            throw;
        }
        // Set only once a writer exists, so FilePath stays null if recording never started.
        FilePath = path;
        _width = first.Width;
        _height = first.Height;
    }

    private void End()
    {
        // Safe to call twice, since the writer is detached before disposal. `??=` keeps an earlier
        // Problem message.
        _ended = true;
        var writer = _writer;
        _writer = null;
        try { writer?.Dispose(); }
        catch (IOException ex) { Problem ??= ex.Message; }
    }
}
