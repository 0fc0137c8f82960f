/*
 * Turns one session journal entry and its direction into the strings the journal shows: a heading,
 * a second line, and a key and value grid for the details box. Kind, Status, Outcome and Reason
 * are shared by the public methods, so an entry reads the same way in its second line and in its
 * grid. PeerOf finds the other PC among the device rows, and PeerState words that row's online
 * state. Every method is static and keeps no state, and the caller passes in the current time so
 * that active sessions can show how long they have run.
 */
using System.Globalization;
using System.Linq;
using Galnevia.Client.Localization;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.UI;

/// <summary>
/// The English names of the parameters a journal entry reports.
/// </summary>
internal static class JournalTexts
{
    /// <summary>A duration, in the way a person says it: 8 s, 4 min, 1 h 20 min.</summary>
    public static string Duration(double seconds)
    {
        // Negative input is clamped to zero. Math.Round rounds halves to even, so 2.5 s shows as 2
        // s, and 59.6 s becomes 60 and moves up into minutes.
        long whole = (long)Math.Round(Math.Max(0d, seconds));
        if (whole < 60)
        {
            return Tr.F("{0} s", whole);
        }
        long minutes = whole / 60;
        if (minutes < 60)
        {
            // Seconds are kept only under ten minutes, and only when they are not zero: 125 s
            // gives 2 min 5 s, 120 s gives 2 min, and 605 s drops to 10 min.
            return minutes < 10 && whole % 60 > 0
                ? Tr.F("{0} min {1} s", minutes, whole % 60)
                : Tr.F("{0} min", minutes);
        }
        // From an hour on, the seconds are dropped and the minutes are split: 4800 s is 80 min,
        // which shows as 1 h 20 min.
        return Tr.F("{0} h {1} min", minutes / 60, minutes % 60);
    }

    /// <summary>When the session was, in the local time of the PC that reads it.</summary>
    public static string Stamp(DateTimeOffset at)
        => at.ToLocalTime().ToString(Tr.T("yyyy-MM-dd HH:mm:ss"), CultureInfo.InvariantCulture);

    /// <summary>A day of the journal: words for today and yesterday, the date otherwise.</summary>
    public static string Day(DateTime day, DateTime today)
    {
        // The == on DateTime compares ticks, so both arguments must be bare dates at midnight for
        // the today and yesterday words to match.
        if (day == today)
        {
            return Tr.T("TODAY");
        }
        if (day == today.AddDays(-1))
        {
            return Tr.T("YESTERDAY");
        }
        return day.ToString(Tr.T("yyyy-MM-dd"), CultureInfo.InvariantCulture);
    }

    /// <summary>Whose PC the session came from: the name the PC signed in under.</summary>
    public static string From(JournalItem item)
        => Name(item.Entry.ClientName) + (item.Direction == JournalDirection.Outgoing ? ListTexts.ThisPcSuffix : string.Empty);

    /// <summary>The PC the client went to: its own name, and its number once it has one.</summary>
    public static string To(JournalItem item)
        => PcName(item.Entry) + (item.Direction == JournalDirection.Incoming ? ListTexts.ThisPcSuffix : string.Empty);

    /// <summary>The PC the session is about, inside the picture the server gave: the peer never travels by name, only by number or by id.</summary>
    public static DeviceRow? PeerOf(JournalItem item, IReadOnlyList<DeviceRow> devices)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(devices);
        // Rows for this PC and rows flagged Added are never candidates for the id match or the
        // name match.
        IEnumerable<DeviceRow> peers = devices.Where(device => !device.ThisPc && !device.Added);
        if (item.Direction == JournalDirection.Incoming)
        {
            string? clientId = item.Entry.ClientDeviceId;
            // An incoming entry that has a client device id is matched by that id alone, ignoring
            // case. It is not tried again by name when the id finds nothing.
            if (!string.IsNullOrEmpty(clientId))
            {
                return peers.FirstOrDefault(device => string.Equals(device.Id, clientId, StringComparison.OrdinalIgnoreCase));
            }
            DeviceRow[] named = peers.Where(device => string.Equals(device.PcName ?? device.Name, item.Entry.ClientName, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Without an id, the name must point at exactly one row. Two PCs with the same name
            // give null rather than a guess.
            return named.Length == 1 ? named[0] : null;
        }
        DeviceRow? found = peers.FirstOrDefault(device => string.Equals(device.Id, item.Entry.DeviceId, StringComparison.OrdinalIgnoreCase));
        // For the other directions the device id is tried first. The number fallback searches
        // every row except this PC, so unlike the id match it can return an Added row.
        if (found is null && item.Entry.DeviceNumber is { Length: > 0 } number)
        {
            found = devices.FirstOrDefault(device => !device.ThisPc && device.Number == number);
        }
        return found;
    }

    /// <summary>A word for the peer's picture: offline names the last seen instead, the way the device lists do.</summary>
    public static string PeerState(DeviceRow peer, DateTimeOffset now)
    {
        if (peer.Online)
        {
            return Tr.T("Online");
        }
        // An offline peer that has no last-seen time just reads Offline.
        return peer.LastSeen is { } lastSeen ? Tr.F("Seen {0}", ListTexts.Ago(lastSeen, now)) : Tr.T("Offline");
    }

    /// <summary>The heading: whose PC was at whose.</summary>
    public static string Title(JournalItem item) => item.Direction switch
    {
        JournalDirection.Outgoing => PcName(item.Entry),
        JournalDirection.Incoming => Name(item.Entry.ClientName),
        _ => Name(item.Entry.ClientName) + " → " + PcName(item.Entry),
    };

    /// <summary>Which way round someone meant the session: outgoing, incoming, or between two PCs of the account.</summary>
    public static string Way(JournalDirection direction) => direction switch
    {
        JournalDirection.Outgoing => Tr.T("Outgoing session"),
        JournalDirection.Incoming => Tr.T("Incoming session"),
        _ => Tr.T("Between other PCs"),
    };

    /// <summary>The second line of an entry: the way, what kind of connection it was, and how it happened.</summary>
    public static string SecondLine(JournalItem item, DateTimeOffset now)
    {
        string? kind = Kind(item.Entry);
        // The kind and its colon are left out when Kind returns null, so a plain session reads
        // like Outgoing session · 4 min.
        return Way(item.Direction) + " · " + (kind is null ? string.Empty : kind + ": ") + Status(item.Entry, now);
    }

    /// <summary>What kind of connection it was: type, and the sort of trust that carried it.</summary>
    private static string? Kind(SessionJournalEntry entry)
    {
        // The first switch covers entries that record a trust change themselves. A trust purpose
        // counts as given only when Trusted is true; otherwise it falls through to the second
        // switch as a request.
        if (entry.Purpose switch
        {
            "trust" when entry.Trusted == true => Tr.T("Trust given at the PC"),
            "trust-added" => Tr.T("Trust given by the owner"),
            "trust-removed" => Tr.T("Trust taken away"),
            _ => null,
        } is { } recorded)
        {
            // A scope that is unknown or missing leaves the recorded text bare.
            return entry.TrustScope switch
            {
                "device" => Tr.F("{0}: to the device", recorded),
                "account" => Tr.F("{0}: to the whole account", recorded),
                _ => recorded,
            };
        }
        string? what = entry.Purpose switch
        {
            "trust" => Tr.T("Request for trust"),
            "ssh" => Tr.T("SSH connection"),
            "ssh-key" => Tr.T("SSH key attached"),
            "ssh-key-detach" => Tr.T("SSH key taken away"),
            _ => null,
        };
        // When Trusted is false or null, the purpose word is returned as it is, and that word is
        // null for a purpose not listed.
        if (entry.Trusted != true)
        {
            return what;
        }
        string how = entry.TrustScope switch
        {
            "device" => Tr.T("by trust in the device"),
            "account" => Tr.T("by trust in the account"),
            _ => Tr.T("by trust"),
        };
        // For example, purpose ssh with Trusted true and scope account gives SSH connection · by
        // trust in the account. An unlisted purpose that carries trust gives only the trust
        // phrase.
        return what is null ? how : what + " · " + how;
    }

    /// <summary>How a session turned out, in a word a person knows.</summary>
    public static string Status(SessionJournalEntry entry, DateTimeOffset now) => entry.State switch
    {
        "active" => Tr.F("on now, {0}", Duration((now - entry.StartedAt).TotalSeconds)),
        "failed" => Tr.F("did not start: {0}", Reason(entry.EndText)),
        "unknown" => Tr.T("its end was not told"),
        _ => entry.Seconds is { } seconds ? Duration(seconds) : Tr.T("ended"),
    };

    /// <summary>The outcome grid: who ended it, and the reason it was given.</summary>
    public static string Outcome(SessionJournalEntry entry)
    {
        string client = Name(entry.ClientName);
        string pc = PcName(entry);
        // The three unfinished states return at once, so EndReason is read only for ended
        // sessions. The text of a failed entry goes through Reason instead.
        switch (entry.State)
        {
            case "active":
                return Tr.T("It is on now");
            case "failed":
                return Tr.F("It did not start: {0}", Reason(entry.EndText));
            case "unknown":
                return Tr.T("Nobody told how it ended");
        }
        // An EndReason that is not listed falls back to the side that EndedBy names.
        string outcome = entry.EndReason switch
        {
            "ClientRequested" => Tr.F("Ended at {0}", client),
            "Superseded" => Tr.T("Another connection took it over"),
            "LocalSignIn" => Tr.F("Somebody signed in at {0}", pc),
            "LocalUserPresent" => Tr.F("Somebody was at {0}", pc),
            "Error" => Tr.T("It ended on an error"),
            "HostShuttingDown" => Tr.F("{0} shut down or restarted", pc),
            "Timeout" => Tr.T("The link was lost"),
            "TrustRemoved" => Tr.T("The owner of the PC took the trust away."),
            "LocalDisconnect" => Tr.F("The person at {0} ended the connection", pc),
            "ModeUnavailable" => entry.EndText switch
            {
                "hidden needs trust" => Tr.F("{0} gives the hidden mode only to an account it trusts", pc),
                "hidden needs the trusting account at the PC" => Tr.F("{0} gives the hidden mode only while the account that trusts you is open there, or the PC is locked", pc),
                _ => Tr.F("{0} did not show its screen", pc),
            },
            "MonitorsChanged" => Tr.F("The monitors of {0} changed", pc),
            _ => entry.EndedBy switch
            {
                "client" => Tr.F("Ended at {0}", client),
                "host" => Tr.F("Ended at {0}", pc),
                "server" => Tr.T("The server ended it"),
                _ => Tr.T("It ended"),
            },
        };
        // The words above already are the reason: the reason is added only when it says something beyond them.
        return entry.EndText.Length > 0 && !Ordinary(entry.EndText) ? outcome + ": " + Reason(entry.EndText) : outcome;
    }

    /// <summary>The lines of the details grid: what each box says.</summary>
    public static IReadOnlyList<(string Key, string Value)> Lines(JournalItem item, DateTimeOffset now)
    {
        SessionJournalEntry entry = item.Entry;
        // The grid always starts with FROM and TO. The account and the formatted number are added
        // only when they are present.
        List<(string, string)> lines = new()
        {
            (Tr.T("FROM"), From(item) + (string.IsNullOrEmpty(entry.ClientAccount) ? string.Empty : " · " + entry.ClientAccount)),
            (Tr.T("TO"), To(item) + (string.IsNullOrEmpty(entry.DeviceNumber) ? string.Empty : " · " + DeviceNumber.Format(entry.DeviceNumber))),
        };
        if (Kind(entry) is { } kind)
        {
            lines.Add((Tr.T("KIND"), kind));
        }
        lines.Add((Tr.T("STARTED"), Stamp(entry.StartedAt)));
        // An active session shows the time so far instead of an end. A failed one shows neither an
        // end nor a duration, because it never ran.
        if (entry.State == "active")
        {
            lines.Add((Tr.T("DURATION"), Tr.F("{0} so far", Duration((now - entry.StartedAt).TotalSeconds))));
        }
        else if (entry.State != "failed")
        {
            lines.Add((Tr.T("ENDED"), entry.EndedAt is { } endedAt ? Stamp(endedAt) : Tr.T("Not known")));
            lines.Add((Tr.T("DURATION"), entry.Seconds is { } seconds ? Duration(seconds) : Tr.T("Not known")));
        }
        lines.Add((Tr.T("OUTCOME"), Outcome(entry)));
        JournalParameters? parameters = entry.Parameters;
        // Without parameters the grid stops after OUTCOME, and failed sessions get no PARAMETERS
        // line at all.
        if (parameters is null)
        {
            if (entry.State != "failed")
            {
                lines.Add((Tr.T("PARAMETERS"), entry.State == "active"
                    ? Tr.T("Known when it ends")
                    : Tr.T("Not reported: neither PC told them (a version before the journal)")));
            }
            return lines;
        }
        lines.Add((Tr.T("QUALITY"), parameters.Quality switch
        {
            "low" => Tr.T("Speed"),
            "auto" => Tr.T("Auto"),
            "high" => Tr.T("Quality"),
            _ => Tr.T("Not reported"),
        }));
        lines.Add((Tr.T("MONITORS"), Monitors(parameters.Monitors)));
        // The average is taken only when there are monitors, so an empty list gives null instead
        // of a mean.
        double? averageFps = parameters.Monitors.Count > 0 ? parameters.Monitors.Average(monitor => monitor.Fps) : null;
        int? highestRate = parameters.Monitors.Max(monitor => monitor.Rate);
        double? lowestFps = parameters.Monitors.Min(monitor => monitor.Lowest);
        // The given rate appears only when there is no target or the rate falls below it. For
        // example, a target of 60, a highest rate of 30, an average of 29.4 and a lowest of 12
        // read as 60 a second asked for, 30 given · 29 on average · 12 at worst. An average of 0
        // is left out.
        lines.Add((Tr.T("FRAMES"), (parameters.TargetFps is { } asked ? Tr.F("{0} a second asked for", asked) : Tr.T("as the monitor"))
                                   + (highestRate is { } highest && (parameters.TargetFps is null || highest < parameters.TargetFps) ? ", " + Tr.F("{0} given", highest) : string.Empty)
                                   + (averageFps is { } fps && fps != 0 ? " · " + Tr.F("{0:0} on average", fps) : string.Empty)
                                   + (lowestFps is { } lowest ? " · " + Tr.F("{0:0} at worst", lowest) : string.Empty)));
        // A missing side shows as ?, so an entry with only an encoder reads as its name → ?.
        if (parameters.Encoder is not null || parameters.Decoder is not null)
        {
            lines.Add((Tr.T("CODEC"), (parameters.Encoder ?? "?") + " → " + (parameters.Decoder ?? "?")));
        }
        string path = parameters.Path switch
        {
            "direct" => Tr.T("Direct"),
            "relay" => Tr.T("Through the server"),
            _ => Tr.T("Not reported"),
        };
        // The round trip and the loss are added to the path word only when they were reported.
        if (parameters.RoundTripMs is { } ms)
        {
            path += " · " + Tr.F("{0:0} ms", ms);
        }
        if (parameters.LossPercent is { } loss)
        {
            path += " · " + Tr.F("{0:0.##} % lost", loss);
        }
        lines.Add((Tr.T("LINK"), path));
        if (parameters.BitrateKbps is { } bitrate)
        {
            // The bitrate is kept in kbit/s, so 4500 shows as 4.5 Mbit/s.
            lines.Add((Tr.T("STREAM"), Tr.F("{0:0.0} Mbit/s on average", bitrate / 1000d)));
        }
        lines.Add((Tr.T("SHARED"), Shared(parameters.Shared)));
        // A missing count of opened devices shows as 0, and the line is skipped when no devices
        // were offered.
        if (parameters.DevicesOffered is { } offered and > 0)
        {
            lines.Add((Tr.T("DEVICES"), Tr.F("{0} of {1} opened", parameters.DevicesOpened ?? 0, offered)));
        }
        if (parameters.Tunnels > 0)
        {
            lines.Add((Tr.T("TUNNELS"), parameters.Tunnels.ToString(CultureInfo.InvariantCulture)));
        }
        return lines;
    }

    /// <summary>The monitors of the session: how many, and how big they were.</summary>
    private static string Monitors(IReadOnlyList<JournalMonitor> monitors)
    {
        if (monitors.Count == 0)
        {
            return Tr.T("Not reported");
        }
        // A picture size follows a monitor only when it is set and is smaller in either axis:
        // 2560×1440 streamed at 1920×1080 reads as 2560×1440 (pictures 1920×1080).
        IEnumerable<string> sizes = monitors.Select(monitor =>
            string.Create(CultureInfo.InvariantCulture, $"{monitor.Width}×{monitor.Height}")
            + (monitor.PictureWidth > 0 && (monitor.PictureWidth < monitor.Width || monitor.PictureHeight < monitor.Height)
                ? " " + Tr.F("(pictures {0}×{1})", monitor.PictureWidth, monitor.PictureHeight)
                : string.Empty));
        return Tr.Count(monitors.Count, "{0} monitor", "{0} monitors") + ": " + string.Join(", ", sizes);
    }

    /// <summary>What was let through to the client: nothing, or the sorts named.</summary>
    private static string Shared(IReadOnlyList<string>? shared)
    {
        // Null means the PCs did not report what was shared, while an empty list means nothing was
        // shared, so the two read differently.
        if (shared is null)
        {
            return Tr.T("Not reported");
        }
        if (shared.Count == 0)
        {
            return Tr.T("Nothing");
        }
        // Sorts that are not listed are shown as they came.
        string[] names = shared.Select(thing => thing switch
        {
            "sound" => Tr.T("sound"),
            "microphone" => Tr.T("microphone"),
            "camera" => Tr.T("camera"),
            "printers" => Tr.T("printers"),
            "clipboard" => Tr.T("clipboard"),
            _ => thing,
        }).ToArray();
        string text = string.Join(", ", names);
        // Only the first letter of the joined text is raised, so sound and clipboard read as
        // Sound, clipboard.
        return text.Length > 0 ? char.ToUpper(text[0], CultureInfo.InvariantCulture) + text[1..] : text;
    }

    /// <summary>
    /// Names that are blank or only whitespace read as an unknown PC.
    /// </summary>
    private static string Name(string? name) => string.IsNullOrWhiteSpace(name) ? Tr.T("an unknown PC") : name;

    /// <summary>
    /// A PC without a name is shown by its formatted number. Only when it has neither does it fall
    /// back to the unknown wording.
    /// </summary>
    private static string PcName(SessionJournalEntry entry)
        => string.IsNullOrWhiteSpace(entry.DeviceName)
            ? entry.DeviceNumber is { Length: > 0 } number ? DeviceNumber.Format(number) : Name(entry.DeviceName)
            : Name(entry.DeviceName);

    /// <summary>The reasons that only say how a session was told to end: the words above already are that.</summary>
    private static bool Ordinary(string text) => text is
        "disconnected by the client"
        or "mode"
        or "the monitors of the PC changed"
        or "hidden needs trust"
        or "hidden needs the trusting account at the PC"
        or "the person at the PC ended the connection";

    /// <summary>Whatever the server or a PC wrote, in a words a person knows: the texts it ever used keep their translation.</summary>
    private static string Reason(string text) => text switch
    {
        "" => Tr.T("no reason was given"),
        "The device is offline." => Tr.T("the PC was not in the network"),
        "The host did not answer in time." => Tr.T("the PC did not answer in time"),
        "The host declined the session." => Tr.T("the PC declined it"),
        "The host connection was lost." => Tr.T("the PC went offline before it answered"),
        "The client disconnected." => Tr.T("the connecting PC went offline"),
        "The client withdrew the request." => Tr.T("connecting was cancelled"),
        "The host ended the session." => Tr.T("the PC ended it"),
        "The device was removed." => Tr.T("the PC was taken off the account"),
        "the host identity key is unusable" => Tr.T("the key of the PC could not be used"),
        "the client could not check the host key" => Tr.T("the key of the PC could not be checked"),
        "the host identity key changed" => Tr.T("the key of the PC changed"),
        "the client could not open a socket" => Tr.T("the connecting PC could not open a socket"),
        "The person at the PC declined the connection." => Tr.T("the person at the PC declined it"),
        "Nobody at the PC answered in time." => Tr.T("nobody at the PC answered"),
        "Nobody is signed in at the PC to allow the connection." => Tr.T("nobody was signed in at the PC to allow it"),
        "The PC is locked: nobody at it can allow the connection." => Tr.T("the PC was locked, nobody could allow it"),
        "The PC is busy with another connection." => Tr.T("the PC was busy with another connection"),
        "The PC is in use, and whoever uses it did not give it up." => Tr.T("the PC was in use, and it was not given up"),
        "The PC could not ask the person at it." => Tr.T("the PC could not ask the person at it"),
        "The PC does not show its screen: only an account it trusts connects to it. Ask its owner for trust." => Tr.T("the PC does not show its screen, and only an account it trusts connects to it"),
        _ => Tr.T(text),
    };
}
