/*
 * Part of the stand-in for the Galnevia server, which cannot be had: the journal of the sessions
 * it brokered, Galnevia.Protocol's SessionJournalEntry, served newest first at RestRoutes.Sessions to the
 * account of the window and to the owner of the PC, and kept in sessions.json in the data
 * directory (written whole through Galnevia.Crypto's AtomicFile, as devices.json is). A session is listed once
 * the host answers: failed when it refused, active when it accepted, ended when either side ends
 * it (client or host) or the stand-in does as a socket goes away (server); one asked for and not
 * answered yet lives in memory only. An active one found on a restart was never told its end:
 * unknown. Of the parameters only the path is known here, read from Galnevia.Transport's relay's counters as the
 * session leaves it (the relay tells no more of one session): through the relay when both peers
 * had bound it, direct when both had met at its rendezvous and no more, or when the relay had
 * already let the session go as its two minutes passed with nothing relayed; otherwise not told.
 */
using Galnevia.Crypto;
using Galnevia.Protocol;
using Galnevia.Protocol.Rest;
using Galnevia.Protocol.Signaling;
using Galnevia.Transport.Rendezvous;

namespace GalneviaServer;

/// <summary>One entry and the account that owns its PC, who sees it beside the window's account.</summary>
internal sealed record Journaled(string Owner, SessionJournalEntry Entry);

internal sealed class Journal
{
    /// <summary>How many of the newest entries are kept.</summary>
    private const int Kept = 1000;

    /// <summary>The most entries one page gives, as many as Galnevia's JournalShell asks at most.</summary>
    private const int Page = 500;

    private readonly object _gate = new();
    private readonly string _path;
    private readonly List<Journaled> _entries;
    private readonly Dictionary<SessionId, Journaled> _asked = [];
    private readonly Dictionary<SessionId, string> _paths = [];

    public Journal(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "sessions.json");
        _entries = [.. (DataFile.Read<Journaled[]>(_path) ?? []).Select(kept =>
            kept.Entry.State == SessionStates.Active ? kept with { Entry = kept.Entry with { State = SessionStates.Unknown } } : kept)];
    }

    public void Map(WebApplication app, Accounts accounts) =>
        app.MapGet(RestRoutes.Sessions, (int? limit, DateTimeOffset? before, HttpRequest request) =>
        {
            if (accounts.Bearer(request) is not { } account)
                return Api.NotSignedIn();
            lock (_gate)
                return Results.Ok(_entries
                    .Where(kept => (kept.Entry.ClientAccount == account || kept.Owner == account) && (before is null || kept.Entry.StartedAt < before))
                    .Select(kept => kept.Entry).OrderByDescending(entry => entry.StartedAt).ThenByDescending(entry => entry.SessionId, StringComparer.Ordinal)
                    .Take(Math.Min(limit ?? Page, Page)).ToArray());
        });

    /// <summary>A session offered to the host, listed once the host answers.</summary>
    public void Offered(SessionId id, string account, string clientName, IdentityPublicKey clientKey, string? clientDevice, Device device, string? purpose)
    {
        lock (_gate)
            _asked[id] = new Journaled(device.Owner, new SessionJournalEntry(id.ToString(), SessionStates.Active, DateTimeOffset.UtcNow, null, null,
                clientName, clientKey.Fingerprint(), account, device.Id, device.Name, device.Number ?? "", null, null, null, null!,
                clientDevice, SessionPurposes.Of(purpose)));
    }

    /// <summary>The host's answer: the session is on, or it failed.</summary>
    public void Answered(SessionAnswerSignal answer)
    {
        lock (_gate)
        {
            if (!_asked.Remove(answer.SessionId, out var asked))
                return;
            Keep(asked with
            {
                Entry = answer.Accepted
                    ? asked.Entry with { Trusted = answer.Trusted, TrustScope = answer.TrustScope }
                    : asked.Entry with { State = SessionStates.Failed, EndedAt = DateTimeOffset.UtcNow, EndedBy = SessionEnders.Host, EndText = answer.Reason ?? SignalingReasons.Declined },
            });
        }
    }

    /// <summary>The end of a session, by one of Galnevia.Protocol's SessionEnders: one not answered yet failed.</summary>
    public void Ended(SessionId id, string by, string? reason)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            _paths.Remove(id, out var path);
            if (_asked.Remove(id, out var asked))
                Keep(asked with { Entry = asked.Entry with { State = SessionStates.Failed, EndedAt = now, EndedBy = by, EndText = reason ?? "" } });
            else if (Active(id) is var at and >= 0)
            {
                var entry = _entries[at].Entry;
                _entries[at] = _entries[at] with
                {
                    Entry = entry with
                    {
                        State = SessionStates.Ended, EndedAt = now, Seconds = (now - entry.StartedAt).TotalSeconds, EndedBy = by, EndText = reason ?? "",
                        // The rest of the parameters are the PCs' to tell, and they tell the stand-in none.
                        Parameters = new JournalParameters("", "", null, path ?? "", [], null!, null!, null, null, null, null!, null, null, 0),
                    },
                };
                Keep(null);
            }
        }
    }

    /// <summary>
    /// Takes the session off the relay, noting its path from what the relay's counters lose as it
    /// goes: an active relay (both peers bound it), or two peers registered at the rendezvous.
    /// </summary>
    public void Leave(UdpRendezvousRelayServer relay, SessionId id)
    {
        lock (_gate)
        {
            var before = relay.GetCounters();
            var removed = relay.RemoveSession(id);
            var after = relay.GetCounters();
            if (Active(id) >= 0)
                _paths[id] = !removed ? "direct"
                    : after.ActiveRelays < before.ActiveRelays ? "relay"
                    : before.RegisteredPeers - after.RegisteredPeers == 2 ? "direct"
                    : "";
        }
    }

    /// <summary>Where the listed, active session of this id is among the entries, or -1. Under the lock.</summary>
    private int Active(SessionId id) =>
        _entries.FindIndex(kept => kept.Entry.SessionId == id.ToString() && kept.Entry.State == SessionStates.Active);

    /// <summary>Adds an entry, when one is given, and keeps the newest entries. Under the lock.</summary>
    private void Keep(Journaled? added)
    {
        if (added is not null)
            _entries.Add(added);
        if (_entries.Count > Kept)
            _entries.RemoveRange(0, _entries.Count - Kept);
        DataFile.Write(_path, _entries);
    }
}
