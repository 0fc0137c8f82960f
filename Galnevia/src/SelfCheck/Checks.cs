/*
 * Helpers the checks share. Expect turns a failed condition into a SelfCheckException, whose
 * message the runner prints as it stands. Notes gathers extra lines under a lock until the runner
 * takes them after each check. Pump keeps the Windows Forms message loop running while a check
 * waits, and fails the check as soon as a window of the process is visible. TestPatterns builds a
 * BGRA picture with four coloured quadrants.
 */
using System.Windows.Forms;
using Galnevia.Client.Native;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Exceptions that fail a check with a readable reason.
/// </summary>
internal sealed class SelfCheckException : Exception
{
    public SelfCheckException(string message) : base(message) { }
}

/// <summary>
/// Plain assertions that report what went wrong in one line.
/// </summary>
internal static class Expect
{
    public static void True(bool condition, string because)
    {
        if (!condition) throw new SelfCheckException(because);
    }

    /// <summary>
    /// Uses the default equality comparer of T and formats both values with the invariant culture;
    /// Equal(3, 4, "count") fails with "count: expected 3, got 4".
    /// </summary>
    public static void Equal<T>(T expected, T actual, string because)
    {
        if (!EqualityComparer<T>.Default.Equals(expected, actual))
            throw new SelfCheckException($"{because}: expected {Show(expected)}, got {Show(actual)}");
    }

    /// <summary>
    /// Order and count both matter: each side is copied to an array once, then compared element by
    /// element with ordinal string equality, so [a; b] against [b; a] fails.
    /// </summary>
    public static void Same(IEnumerable<string> expected, IEnumerable<string> actual, string because)
    {
        var left = expected.ToArray();
        var right = actual.ToArray();
        if (!left.AsSpan().SequenceEqual(right))
            throw new SelfCheckException($"{because}: expected [{string.Join("; ", left)}], got [{string.Join("; ", right)}]");
    }

    /// <summary>
    /// The one element of the sequence; none or more than one fails with the count.
    /// </summary>
    public static T Single<T>(IEnumerable<T> items)
    {
        var all = items.ToArray();
        if (all.Length != 1) throw new SelfCheckException($"expected exactly one, got {all.Length}");
        return all[0];
    }

    /// <summary>
    /// A null text fails instead of throwing, and the comparison is ordinal, so case counts.
    /// </summary>
    public static void Contains(string text, string part, string because)
    {
        if (!(text?.Contains(part, StringComparison.Ordinal) ?? false))
            throw new SelfCheckException($"{because}: \"{text}\" does not contain \"{part}\"");
    }

    /// <summary>
    /// The tolerance is inclusive: expected 100 with tolerance 2 accepts 98 to 102 and fails on
    /// 103.
    /// </summary>
    public static void Near(int expected, int actual, int tolerance, string what)
    {
        if (Math.Abs(expected - actual) > tolerance)
            throw new SelfCheckException($"{what}: expected {expected} (+/-{tolerance}), got {actual}");
    }

    private static string Show<T>(T value)
        => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "null";
}

/// <summary>
/// What a check wants the report to say once it has ended: something that mattered and did not
/// fit the words the check answers in. A check that only observes calls <see cref="Add"/>; the
/// report writes the notes after the line of the check, whether it passed or failed.
/// </summary>
internal static class Notes
{
    public static void Add(string text) { lock (Pending) Pending.Add(text); }

    /// <summary>
    /// Copying and clearing happen under one lock, so a note added from another thread goes into
    /// either this batch or the next one.
    /// </summary>
    public static string[] Take()
    {
        lock (Pending)
        {
            var taken = Pending.ToArray();
            Pending.Clear();
            return taken;
        }
    }

    private static readonly List<string> Pending = [];
}

/// <summary>
/// Letting Windows Forms do its work, the way a running program does between user events.
/// </summary>
internal static class Pump
{
    /// <summary>
    /// Ends a check only if Windows shows one of the program's windows: a self-check never puts
    /// anything on the screen, and a window that appears in the middle of one of them steals the
    /// focus of the whole run. The offenders are named, so the report shows what was shown.
    /// </summary>
    public static void NothingIsShown()
    {
        var shown = NativeMethods.VisibleWindowsOfThisProcess();
        if (shown.Count > 0) throw new SelfCheckException("a window was shown on the screen: " + string.Join(", ", shown));
    }

    public static void Until(Func<bool> condition, string because, int timeoutMilliseconds = 10_000)
    {
        // started holds the deadline, not the start time.
        var started = Environment.TickCount64 + timeoutMilliseconds;
        while (true)
        {
            // Each turn handles pending messages, checks that no window appeared, then tests the
            // condition; because the condition is tested before the deadline, a condition that
            // comes true on the last turn still passes.
            Application.DoEvents();
            NothingIsShown();

            if (condition()) return;
            if (Environment.TickCount64 > started) throw new SelfCheckException("timed out waiting for: " + because);
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Pumps for a fixed time with no early exit; zero or a negative value returns at once.
    /// </summary>
    public static void For(int milliseconds)
    {
        var started = Environment.TickCount64 + milliseconds;
        while (Environment.TickCount64 < started)
        {
            Application.DoEvents();
            NothingIsShown();

            Thread.Sleep(5);
        }
    }
}

/// <summary>
/// A picture with four different corners, so orientation and scaling can be checked.
/// </summary>
internal static class TestPatterns
{
    public static readonly (byte, byte, byte) TopLeft = (30, 30, 220);
    public static readonly (byte, byte, byte) TopRight = (40, 200, 40);
    public static readonly (byte, byte, byte) BottomLeft = (220, 60, 30);
    public static readonly (byte, byte, byte) BottomRight = (30, 220, 220);

    public static byte[] Quadrants(int width, int height, int stride)
    {
        var bgra = new byte[stride * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Integer division puts the middle row and column in the bottom and right halves:
                // with height 5, rows 0 and 1 are top and rows 2 to 4 are bottom. The tuples are
                // read as blue, green, red.
                var (b, g, r) = (y < height / 2, x < width / 2) switch
                {
                    (true, true) => TopLeft,
                    (true, false) => TopRight,
                    (false, true) => BottomLeft,
                    _ => BottomRight,
                };
                // Four bytes per pixel from the start of row y: with stride 16, the pixel at x 2,
                // y 1 starts at byte 24, and any row padding beyond width*4 stays zero.
                var offset = y * stride + x * 4;
                bgra[offset] = b;
                bgra[offset + 1] = g;
                bgra[offset + 2] = r;
                bgra[offset + 3] = 255;
            }
        return bgra;
    }
}
