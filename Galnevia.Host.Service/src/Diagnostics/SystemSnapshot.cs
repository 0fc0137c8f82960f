/*
 * Builds two plain-text reports for diagnosing a black capture. Desktop covers the session, the
 * input desktop, the foreground window, the last input, three named processes and the display
 * targets. Machine covers per-process processor and graphics load, display adapter drivers from
 * the registry, power and memory, and recent System and Application log events. Each report is a
 * run of titled sections, and each section gets its lines from a function that Section enumerates
 * inside its own try, so a failing source yields a "could not be read" line while the other
 * sections still appear. The class keeps no mutable state, only read-only settings, and numbers
 * pass through Line so they are formatted with the invariant culture.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Text;
using Galnevia.Host.Platform.Displays;
using Galnevia.Host.Platform.Graphics;
using Galnevia.Host.Platform.Sessions;
using Microsoft.Win32;

namespace Galnevia.Host.Service.Diagnostics;

/// <summary>
/// The parts of what the PC looks like that, when a capture comes out black, tell which part failed: what
/// is on the display, whether anybody is logged in, what the machine is doing about it, and what the
/// recent seconds in the system's own log say. Every piece is evidence and none of it picture: the
/// desktop's name, a window's title and which process holds it, the way the monitors are wired, a driver's
/// date, a counter of the processor, words from the log. No keystroke, no word that was typed, no window's
/// content, not one pixel of the desktop.
/// </summary>
public static class SystemSnapshot
{
    /// <summary>How much of the log is taken, from the newest backwards.</summary>
    public static readonly TimeSpan EventWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long the load counters are allowed to move before the second reading of each of them is taken.
    /// One second is what the machine needs anyway: the graphics card gives its number back only once a
    /// second, so a shorter window makes of its number nothing but a guess.
    /// </summary>
    private static readonly TimeSpan LoadSample = TimeSpan.FromSeconds(1);

    /// <summary>
    /// At most this many process rows follow the total in the load section.
    /// </summary>
    private const int ProcessLines = 15;
    /// <summary>
    /// EventsRead bounds how many records are held in memory per log; EventsPerLog is how many of
    /// those Pick lets through.
    /// </summary>
    private const int EventsRead = 400;
    private const int EventsPerLog = 40;
    private const int MessageChars = 240;
    private const int TitleChars = 120;

    /// <summary>
    /// Sources whose events are shown before the rest: graphics drivers, the display and its window
    /// manager, applications that hang or fail, and power. Event 1002 counts as well, whatever its source.
    /// </summary>
    private static readonly string[] NotableSources =
    [
        "nvlddmkm", "amdkmdag", "amdkmdap", "igfx", "igdkmd",
        "Display", "Dwm", "Desktop Window Manager", "DxgKrnl",
        "Application Hang", "Application Error", "Windows Error Reporting",
        "Kernel-Power", "Power-Troubleshooter", "UserModePowerService",
    ];

    /// <summary>
    /// The state of what a monitor would show: the desktop, its foreground window, the last input, and
    /// the monitors.
    /// </summary>
    public static string Desktop()
    {
        // Desktop and monitor facts are separate sections, so a failure in one still leaves the
        // other in the report.
        StringBuilder text = new();
        Section(text, "The desktop", DesktopLines);
        Section(text, "The monitors", MonitorLines);
        return text.ToString();
    }

    /// <summary>
    /// The rest of it: what the machine is doing, that is its load, its graphics drivers, power and
    /// memory, and the recent system and application logs.
    /// </summary>
    public static string Machine()
    {
        // The sections run in this order, so the report waits for the load sample before any
        // driver, power or log lines are read.
        StringBuilder text = new();
        Section(text, "The load of the last second", LoadLines);
        Section(text, "Graphics drivers", DriverLines);
        Section(text, "Power and memory", () => [DesktopFacts.PowerAndMemory()]);
        Section(text, "Event log System, last 2 minutes", () => EventLines("System"));
        Section(text, "Event log Application, last 2 minutes", () => EventLines("Application"));
        return text.ToString();
    }

    private static IEnumerable<string> DesktopLines()
    {
        // Gives the session of this process and the account it runs as.
        yield return Line($"session {Process.GetCurrentProcess().SessionId}, account {Environment.UserName}");

        // On a null name the out code is printed in its place, so the report shows why the name
        // could not be had.
        string? desktop = InputDesktop.CurrentName(out int code);
        yield return desktop is not null
            ? "input desktop: " + desktop
            : Line($"input desktop: not to be told (error {code})");

        yield return ForegroundLine();
        // A null result gives the fallback line; otherwise seconds are printed with at most one
        // decimal, so 12.34 s becomes "12.3 s".
        yield return DesktopFacts.SinceLastInput() is { } idle
            ? Line($"last input of the PC, of any kind: {idle.TotalSeconds:0.#} s ago")
            : "last input of the PC: not to be told";

        // One line per name saying whether it runs and in which sessions.
        foreach (string name in new[] { "consent", "LogonUI", "dwm" })
            yield return ProcessLine(name);
    }

    private static string ForegroundLine()
    {
        try
        {
            ForegroundWindow? foreground = DesktopFacts.Foreground();
            if (foreground is null)
                return "foreground window: none";
            // Titles are cut to TitleChars (120) characters so one window cannot stretch the line.
            string title = foreground.Title.Length > TitleChars
                ? foreground.Title[..TitleChars]
                : foreground.Title;
            return Line($$"""foreground window: "{{title}}", class {{foreground.ClassName}}, process {{foreground.ProcessName}} ({{foreground.ProcessId}})""")
                       + (foreground.Hung ? ", not responding" : string.Empty);
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            // Only Win32Exception is turned into a line here; anything else reaches Section's
            // catch and ends the desktop section.
            return "foreground window: not to be told: " + error.Message;
        }
    }

    private static string ProcessLine(string name)
    {
        // Every Process returned is disposed in the finally, also when building the line throws.
        Process[] processes = Process.GetProcessesByName(name);
        try
        {
            // Session ids are joined with the invariant culture; several matches give a list such
            // as "1, 2".
            return processes.Length == 0
                ? name + ".exe: not running"
                : name + ".exe: running in session(s) "
                      + string.Join(", ", processes.Select(p => p.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        finally
        {
            foreach (Process process in processes) process.Dispose();
        }
    }

    private static IEnumerable<string> MonitorLines()
    {
        // Targets that are neither active nor available are left out; active ones print "on",
        // available but inactive ones "off".
        foreach (DisplayTarget target in DisplayConfig.Query(false).Targets.Where(t => t.Active || t.Available))
            yield return Line($"{(target.Active ? "on" : "off")}: {target.Width}x{target.Height}, {(target.IsVirtual ? "virtual" : "physical")}, {target.FriendlyName} {target.GdiDeviceName}");
    }

    /// <summary>
    /// How busy the machine is, in the window the counters move within: the percent of the processor each
    /// running process has, who is the heaviest on it and who on the graphics card, the engine's number
    /// beside it, and the total over whatever could be read of every one.
    /// </summary>
    private static IEnumerable<string> LoadLines()
    {
        // Two readings of each kind of counter: what any process has used since it was started tells little
        // of what it is doing now, the difference between two such readings is a percent for the window in
        // between them. The graphics card gives its number back once a second, so a shorter window would
        // make of its number nothing but a guess.
        Dictionary<int, (string Name, TimeSpan? Cpu, long Memory)> before = ProcessTimes();
        // The real elapsed time around the graphics sample is measured and used as the divisor
        // below, not LoadSample itself.
        long started = Stopwatch.GetTimestamp();
        IReadOnlyDictionary<int, GpuBusy> graphics = GpuLoad.Sample(LoadSample);
        double seconds = Stopwatch.GetElapsedTime(started).TotalSeconds;
        // Rows come from this second reading, so a process that ended in between is dropped and
        // one that started in between has no earlier reading.
        Dictionary<int, (string Name, TimeSpan? Cpu, long Memory)> after = ProcessTimes();

        (int Id, string Name, double? Cpu, GpuBusy? Graphics, long Memory)[] rows = [.. after.Select(p =>
        {
            // The processor time used in the window is spread over the elapsed seconds and all
            // logical processors: 2 s used over 1 s on 8 processors gives 2 / 1 / 8 * 100 = 25 %.
            // Without both readings the value is null.
            double? cpu = p.Value.Cpu is { } now && before.TryGetValue(p.Key, out var then) && then.Cpu is { } was
                ? (now - was).TotalSeconds / seconds / Environment.ProcessorCount * 100
                : null;
            // Graphics load is matched by process id; a process absent from the sample gets null.
            return (p.Key, p.Value.Name, cpu, graphics.TryGetValue(p.Key, out var g) ? (GpuBusy?)g : null, p.Value.Memory);
        })];

        // Processes whose processor share is null count as zero here, and the sum is rounded to a
        // whole percent.
        yield return Line($"all processes that could be read: {rows.Sum(r => r.Cpu ?? 0):0} % of the processor");

        // The heaviest fifteen, by the larger of the two counters, then by memory.
        foreach (var row in rows.OrderByDescending(r => Math.Max(r.Cpu ?? 0, r.Graphics?.Percent ?? 0)).ThenByDescending(r => r.Memory).Take(ProcessLines))
        {
            // A null share prints "not to be read" rather than 0, so missing data stays
            // distinguishable from idle.
            string cpu = row.Cpu is { } percent ? Line($"processor {percent:0.#} %") : "processor not to be read";
            string card = row.Graphics is { } gpu ? Line($", graphics card {gpu.Percent:0.#} % ({gpu.Engine})") : string.Empty;
            // Memory is the working set in whole megabytes by integer division, so 157,286,400
            // bytes prints 150 MB and anything under 1 MB prints 0.
            yield return Line($"{row.Name} ({row.Id}): {cpu}{card}, memory {row.Memory / (1024 * 1024)} MB");
        }
    }

    private static Dictionary<int, (string Name, TimeSpan? Cpu, long Memory)> ProcessTimes()
    {
        Dictionary<int, (string Name, TimeSpan? Cpu, long Memory)> processes = [];
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Many system processes keep what one could see of them; where that is what decides
                    // about it, only the amount of memory is told of it.
                    TimeSpan? cpu;
                    // A process whose processor time cannot be read still gets an entry with null
                    // time, so its name and memory are kept.
                    try { cpu = process.TotalProcessorTime; }
                    catch (Exception e) when (e is System.ComponentModel.Win32Exception or NotSupportedException) { cpu = null; }
                    // Entries are keyed by process id, which lets the two readings in LoadLines be
                    // matched.
                    processes[process.Id] = (process.ProcessName, cpu, process.WorkingSet64);
                }
                catch (InvalidOperationException) { /* went away while it was being read */ }
            }
        }
        // A process that exits while being read throws InvalidOperationException and simply has no
        // entry.
        return processes;
    }

    /// <summary>
    /// Name, version and date of the driver of every display adapter, each line once.
    /// </summary>
    private static IEnumerable<string> DriverLines()
    {
        // Only the four-digit instance keys of the display class are read.
        return ReadDrivers().Distinct();

        // The key is opened and read only while the lines are enumerated, which happens inside
        // Section's try.
        static IEnumerable<string> ReadDrivers()
        {
            using RegistryKey? graphicsDrivers = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (graphicsDrivers is null)
                yield break;
            // Subkeys whose names are not exactly four ASCII digits are skipped.
            foreach (string name in graphicsDrivers.GetSubKeyNames().Where(n => n.Length == 4 && n.All(char.IsAsciiDigit)))
            {
                using RegistryKey? driver = graphicsDrivers.OpenSubKey(name);
                // A subkey that cannot be opened or has no string DriverDesc gives no line.
                if (driver?.GetValue("DriverDesc") is not string description)
                    continue;
                // A missing version or date prints as empty text; identical lines from several
                // adapters are merged by Distinct.
                yield return Line($"{description}: driver {driver.GetValue("DriverVersion")} of {driver.GetValue("DriverDate")}");
            }
        }
    }

    /// <summary>
    /// The events of the log named here within the window, beginning with the newest: up to 400 are read,
    /// of which up to 40 are shown, the notable ones before the rest.
    /// </summary>
    private static IEnumerable<string> EventLines(string log)
    {
        // The two-minute window becomes 120000 ms for the timediff test in the XPath filter.
        long millis = (long)EventWindow.TotalMilliseconds;
        EventLogQuery query = new(log, PathType.LogName, $"*[System[TimeCreated[timediff(@SystemTime) <= {millis}]]]")
        {
            ReverseDirection = true,
        };

        List<EventRecord> read = [];
        try
        {
            using (EventLogReader reader = new(query))
            {
                // Reading stops at EventsRead records or when ReadEvent returns null at the end of
                // the log; ReverseDirection makes them newest first, as Pick expects.
                while (read.Count < EventsRead && reader.ReadEvent() is { } record)
                    read.Add(record);

                // The lines are materialized here, inside the reader's scope, because EventLine
                // reads each record and the finally disposes them all.
                List<string> lines = [.. Pick(read, r => IsNotable(r.ProviderName ?? string.Empty, r.Id), EventsPerLog).Select(EventLine)];
                return lines.Count > 0 ? lines : ["no events"];
            }
        }
        finally
        {
            // Every record read is disposed, also those Pick left out.
            foreach (EventRecord record in read)
                record.Dispose();
        }
    }

    /// <summary>
    /// What was taken within the window: all of it where it fits, and where it does not those that are
    /// notable before the rest, kept in the order they were read, newest first.
    /// Internal for the test of this rule.
    /// </summary>
    internal static IReadOnlyList<T> Pick<T>(IReadOnlyList<T> newestFirst, Func<T, bool> notable, int limit)
    {
        // When everything fits the same list is returned unchanged.
        if (newestFirst.Count <= limit)
            return newestFirst;
        // Indices are sorted notable first, then by position, cut to the limit and put back in
        // position order. With five items, limit 3 and notable items at 1 and 4, the sort gives 1,
        // 4, 0, 2, 3, the cut gives 1, 4, 0, and the output order is 0, 1, 4.
        int[] kept = [.. Enumerable.Range(0, newestFirst.Count).OrderBy(i => notable(newestFirst[i]) ? 0 : 1).ThenBy(i => i).Take(limit).Order()];
        List<T> chosen = [];
        chosen.AddRange(kept.Select(i => newestFirst[i]));
        return chosen;
    }

    /// <summary>Internal for the test of this rule.</summary>
    internal static bool IsNotable(string provider, int eventId)
        => eventId == 1002 || Array.Exists(NotableSources, source => provider.Contains(source, StringComparison.OrdinalIgnoreCase));

    private static string EventLine(EventRecord record)
    {
        string? message;
        // A record whose text cannot be formatted is shown as "(no text)".
        try { message = record.FormatDescription(); }
        catch (Exception e) when (e is EventLogException or InvalidOperationException) { message = null; }
        // Line breaks are folded into single spaces and empty lines dropped, so "a\r\n  b\r\n"
        // becomes "a b"; then the text is cut to MessageChars characters.
        message = string.Join(' ', (message ?? "(no text)").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (message.Length > MessageChars)
            message = message[..MessageChars];
        // Levels 1 to 3 get their names; any other value, null included, prints as "info".
        string level = record.Level switch { 1 => "critical", 2 => "error", 3 => "warning", _ => "info" };
        // A record without a creation time prints an empty time before "UTC".
        return Line($"{record.TimeCreated?.ToUniversalTime():HH:mm:ss} UTC {level} {record.ProviderName} {record.Id}: {message}");
    }

    private static void Section(StringBuilder text, string title, Func<IEnumerable<string>> lines)
    {
        // The title line is written before anything is read, so a section that fails still shows
        // its heading.
        text.Append("== ").AppendLine(title);
        try
        {
            // The lines are enumerated inside the try, because the iterators only run here; lines
            // written before a failure stay in the report.
            foreach (string each in lines())
                text.AppendLine(each);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any failure other than OutOfMemoryException ends only this section with its message;
            // OutOfMemoryException propagates to the caller.
            text.Append("could not be read: ").AppendLine(e.Message);
        }
        // A blank line follows every section, whether it failed or not.
        text.AppendLine();
    }

    /// <summary>
    /// Formats with the invariant culture, so decimals always use a point whatever the service's
    /// locale is.
    /// </summary>
    private static string Line(System.FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
