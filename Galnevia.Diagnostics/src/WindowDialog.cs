/*
 * Carries a window's pulse to its watcher through a named 128-byte shared-memory block whose name
 * comes from the window's process id. The window creates the block and writes each pulse into it.
 * The watcher opens the same name and reads it, and WindowWatchJudge judges what it reads. The
 * record sits at fixed offsets: number, state, two doubles, then an ASCII session id with its
 * length. Open throws when no block of that name exists yet.
 */
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;
using System.Text;

namespace Galnevia.Diagnostics;

/// What one window reports of itself: its session state and how long ago it last showed and received a picture.
public readonly record struct WindowPulse(long Number, WindowSessionState State, double ShownSeconds, double ReceivedSeconds, string? SessionId = null)
{
    /// A line that says how the window stands, in its own words.
    public string Describe() => string.Create(CultureInfo.InvariantCulture,
        $"session {State}, last picture shown {ShownSeconds:0.#} s ago, last picture received {ReceivedSeconds:0.#} s ago");
}

/// The shared memory a window writes its pulse into and a watcher reads it from.
[SupportedOSPlatform("windows")]
public sealed class WindowPulseMemory : IDisposable
{
    // Room for the numbers and a session id of up to 92 characters.
    private const int Size = 128;
    /// <summary>
    /// Offsets are in bytes: an 8-byte number, a 4-byte state padded to 8, and two doubles at 16
    /// and 24. Then comes a 4-byte length at 32 and the id from 36 to the end, which leaves 128 -
    /// 36 = 92 one-byte ASCII characters.
    /// </summary>
    private const int NumberAt = 0;
    private const int StateAt = 8;
    private const int ShownAt = 16;
    private const int ReceivedAt = 24;
    private const int SessionLengthAt = 32;
    private const int SessionAt = 36;
    private const int MaxSessionChars = Size - SessionAt;

    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;

    private WindowPulseMemory(MemoryMappedFile file)
    {
        _file = file;
        _view = file.CreateViewAccessor(0, Size);
    }

    /// <summary>
    /// Throws if a block of that name already exists.
    /// </summary>
    public static WindowPulseMemory Create(int processId) =>
        new(MemoryMappedFile.CreateNew(WindowWatchWords.PulseName(processId), Size));

    public static WindowPulseMemory Open(int processId) =>
        new(MemoryMappedFile.OpenExisting(WindowWatchWords.PulseName(processId), MemoryMappedFileRights.ReadWrite));

    /// Number last - the number only moves once the rest of the record is written.
    public void Write(WindowPulse pulse)
    {
        _view.Write(StateAt, (int)pulse.State);
        _view.Write(ShownAt, pulse.ShownSeconds);
        _view.Write(ReceivedAt, pulse.ReceivedSeconds);
        // A session id longer than the room there is, or none at all, is not carried.
        byte[] name = pulse.SessionId is { Length: <= MaxSessionChars } sessionId ? Encoding.ASCII.GetBytes(sessionId) : [];
        // An id of 92 characters is carried; one of 93 is written with length 0 and read back as
        // null. Characters outside ASCII become '?'.
        _view.Write(SessionLengthAt, name.Length);
        _view.WriteArray(SessionAt, name, 0, name.Length);
        _view.Write(NumberAt, pulse.Number);
    }

    /// Reads the record as it stands.
    public WindowPulse Read()
    {
        // A length out of range is clamped to the room there is.
        int nameLength = Math.Clamp(_view.ReadInt32(SessionLengthAt), 0, MaxSessionChars);
        // A stray length such as -5 reads as 0, and 500 reads as 92.
        byte[] name = new byte[nameLength];
        _view.ReadArray(SessionAt, name, 0, nameLength);
        // A zero length comes back as null, so a null id and an empty one read the same.
        return new WindowPulse(
            _view.ReadInt64(NumberAt),
            (WindowSessionState)_view.ReadInt32(StateAt),
            _view.ReadDouble(ShownAt),
            _view.ReadDouble(ReceivedAt),
            nameLength > 0 ? Encoding.ASCII.GetString(name) : null);
    }

    public void Dispose()
    {
        _view.Dispose();
        _file.Dispose();
    }
}

/// The command-line options and names shared by a window and its watcher.
public static class WindowWatchWords
{
    /// The option that starts the watch.
    public const string Option = "--watch";

    /// The option naming the directory the watcher keeps its state in.
    public const string StateDirectory = "--state-dir";

    public const string Install = "--install";

    /// <summary>
    /// The "Local\" prefix keeps the name inside the current Windows session, so window and watcher
    /// must run in the same session to meet.
    /// </summary>
    public static string PulseName(int processId) => @"Local\Galnevia.WindowPulse." + processId.ToString(CultureInfo.InvariantCulture);
}
