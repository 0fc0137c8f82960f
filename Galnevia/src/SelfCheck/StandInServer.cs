/*
 * Takes the place of the Galnevia server for the self-checks: an HTTP message handler that answers
 * the routes the window calls, from what the checks set, and records what it was asked. Every
 * request is kept as "VERB path". Calls on the account carry a bearer, which Accepts must take;
 * one it does not take gets a 401 and marks BearerWasWrong. The account's devices are listed with
 * their online state, a device linked or updated a moment ago staying offline for a number of
 * listings; the PCs added by number, their names, the codes of the setup, the proofs of pairs, the
 * update of a host, the vault of each account and the newest build are kept here too. All state
 * is guarded by one lock.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.SelfCheck;

/// <summary>The server of the checks, in the process.</summary>
internal sealed class StandInServer : HttpMessageHandler
{
    /// <summary>The one code every request for a code is given.</summary>
    public const string EnrollmentCode = "ABCDE-FGHJK";

    /// <summary>The size of a pair's proof, as the service reads it.</summary>
    private const int ProofSize = 171;

    /// <summary>How many listings a host stays away while it installs an update.</summary>
    private const int ListingsAwayForAnUpdate = 2;

    private readonly object _gate = new();
    private readonly List<string> _requests = [];
    private readonly List<Device> _devices = [];
    private readonly List<string> _removed = [];
    private readonly List<string> _updateRequests = [];
    private readonly List<(string DeviceId, string Sent, WindowsPairRequest Body, string Token)> _pairRequests = [];
    private readonly Dictionary<string, Dictionary<string, VaultItem>> _vaults = new(StringComparer.Ordinal);
    private long _vaultVersion;
    private int _listings;
    private int _codeRequests;
    private bool _bearerWasWrong;

    /// <summary>How the server signs people in; null for a server that names no identity service.</summary>
    public AuthConfigResponse? AuthConfig { get; set; }

    /// <summary>Which bearers the server takes.</summary>
    public Func<string, bool> Accepts { get; set; } = _ => true;

    /// <summary>The answer to every naming of a device of the account; NoContent names it.</summary>
    public HttpStatusCode LabelStatus { get; set; } = HttpStatusCode.NoContent;

    /// <summary>The answer to a request for a code of the setup; OK gives <see cref="EnrollmentCode"/>.</summary>
    public HttpStatusCode CodeStatus { get; set; } = HttpStatusCode.OK;

    /// <summary>The newest build of every channel; null for a server without builds.</summary>
    public UpdateInfo? LatestBuild { get; set; }

    /// <summary>The version a host comes back with after an update it was asked for; null for one that does not update.</summary>
    public string? UpdateBrings { get; set; }

    /// <summary>The PCs of other accounts that can be added by their number, and whether each is online.</summary>
    public Dictionary<string, bool> OtherPcs { get; } = new(StringComparer.Ordinal);

    /// <summary>The PCs this account added by their number; null for an older server that keeps none.</summary>
    public List<AddedPcInfo> AddedPcs { get; set; } = [];

    /// <summary>The devices other accounts own too: leaving one leaves it to them.</summary>
    public HashSet<string> Shared { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The sessions of the journal, newest first.</summary>
    public List<SessionJournalEntry> Journal { get; } = [];

    /// <summary>Every request, as "VERB path".</summary>
    public string[] Requests { get { lock (_gate) return _requests.ToArray(); } }

    /// <summary>Whether a request came with a bearer the server did not take.</summary>
    public bool BearerWasWrong { get { lock (_gate) return _bearerWasWrong; } }

    /// <summary>How often the account's devices were listed.</summary>
    public int Listings { get { lock (_gate) return _listings; } }

    /// <summary>How many codes of the setup were asked for.</summary>
    public int CodeRequests { get { lock (_gate) return _codeRequests; } }

    /// <summary>The devices deleted from the account.</summary>
    public string[] Removed { get { lock (_gate) return _removed.ToArray(); } }

    /// <summary>The devices whose host was asked to update.</summary>
    public string[] UpdateRequests { get { lock (_gate) return _updateRequests.ToArray(); } }

    /// <summary>Every proof asked for: the device, the request as sent, its body, and the proof given.</summary>
    public (string DeviceId, string Sent, WindowsPairRequest Body, string Token)[] PairRequests
    {
        get { lock (_gate) return _pairRequests.ToArray(); }
    }

    /// <summary>Puts a device on the account, or sets one that is there again.</summary>
    public void Add(string id, string name, bool online = true, bool signsInToWindows = false, bool canUsePassword = false)
    {
        lock (_gate)
        {
            var device = Find(id) ?? NewDevice(id);
            device.Name = name;
            device.Online = online;
            device.AwayListings = 0;
            device.Traits = [.. (signsInToWindows ? new[] { "windows-sign-in" } : []), .. (canUsePassword ? new[] { "password-sign-in" } : [])];
        }
    }

    /// <summary>Links a device to the account, as a setup does: it is online from the listing after <paramref name="seen"/> more.</summary>
    public void Link(string id, string name, int seen)
    {
        lock (_gate)
        {
            var device = Find(id) ?? NewDevice(id);
            device.Name = name;
            device.Online = true;
            device.AwayListings = Math.Max(0, seen);
        }
    }

    /// <summary>What the host of a device runs: its version and what it can do.</summary>
    public void SetHost(string id, string version, IReadOnlyList<string> features)
    {
        lock (_gate)
        {
            var device = Find(id) ?? NewDevice(id);
            device.Version = version;
            device.Features = [.. features];
        }
    }

    /// <summary>The name the account gave a device, or null.</summary>
    public string? LabelOf(string id)
    {
        lock (_gate) return Find(id)?.Label;
    }

    /// <summary>Keeps an item in the vault of an account, as another PC of it would.</summary>
    public void VaultSet(string subject, string id, string kind, object value)
    {
        lock (_gate)
        {
            Store(subject, new VaultItem(id, kind, ++_vaultVersion, false,
                JsonSerializer.SerializeToElement(value, value.GetType(), RestJson.Options), DateTimeOffset.UtcNow));
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        var method = request.Method.Method;
        var body = request.Content is null ? string.Empty
            : await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        lock (_gate)
        {
            _requests.Add(method + " " + path);

            // Asked before anybody is signed in.
            if (path == RestRoutes.AuthConfig)
            {
                return AuthConfig is { } config ? Json(HttpStatusCode.OK, config) : Status(HttpStatusCode.NotFound);
            }

            if (path == RestRoutes.Health)
            {
                return Status(HttpStatusCode.OK);
            }

            if (path.StartsWith(RestRoutes.Updates + "/", StringComparison.Ordinal) && path.EndsWith("/latest", StringComparison.Ordinal))
            {
                return LatestBuild is { } build ? Json(HttpStatusCode.OK, build) : Status(HttpStatusCode.NotFound);
            }

            // Everything else is the account's, on its bearer.
            if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { Length: > 0 } token } || !Accepts(token))
            {
                _bearerWasWrong = true;
                return Json(HttpStatusCode.Unauthorized, new { error = "invalid_token" });
            }

            return Answer(method, path, body, token, request.RequestUri.Query);
        }
    }

    /// <summary>The answer to a call on the account. Under the lock.</summary>
    private HttpResponseMessage Answer(string method, string path, string body, string token, string query)
    {
        string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        switch (method, path)
        {
            case ("GET", RestRoutes.Devices):
                _listings++;
                return Json(HttpStatusCode.OK, _devices.Select(Listed).ToArray());
            case ("POST", RestRoutes.EnrollmentCodes):
                _codeRequests++;
                return CodeStatus == HttpStatusCode.OK
                    ? Json(HttpStatusCode.OK, new EnrollmentCodeResponse(EnrollmentCode, DateTimeOffset.UtcNow.AddMinutes(10)))
                    : Json(CodeStatus, new { error = "no codes here" });
            case ("GET", RestRoutes.AddedPcs) when AddedPcs is not null:
                return Json(HttpStatusCode.OK, AddedPcs.ToArray());
            case ("GET", RestRoutes.Sessions):
                return Json(HttpStatusCode.OK, Journal.ToArray());
            case ("GET", RestRoutes.Vault):
                return Vault(Subject(token), query);
        }

        // api/v1/devices/{id}[/what]
        if (parts.Length is 4 or 5 && path.StartsWith(RestRoutes.Devices + "/", StringComparison.Ordinal))
        {
            var device = Find(parts[3]);
            if (device is null)
            {
                return Json(HttpStatusCode.NotFound, new { error = "no such device" });
            }

            switch (method, parts.Length == 5 ? parts[4] : string.Empty)
            {
                case ("DELETE", ""):
                    _devices.Remove(device);
                    _removed.Add(device.Id);
                    return Status(HttpStatusCode.NoContent);
                case ("PUT", "label"):
                    if (LabelStatus is not (HttpStatusCode.OK or HttpStatusCode.NoContent))
                    {
                        return Json(LabelStatus, new { error = "no names here" });
                    }

                    var label = JsonSerializer.Deserialize<DeviceLabelRequest>(body, RestJson.Options)?.Label;
                    device.Label = string.IsNullOrWhiteSpace(label) ? null : label;
                    return Status(LabelStatus);
                case ("POST", "leave"):
                    // A device others own too only loses this account; one of this account alone stays.
                    bool left = Shared.Contains(device.Id);
                    if (left)
                    {
                        _devices.Remove(device);
                    }

                    return Json(HttpStatusCode.OK, new DeviceLeaveResponse(left));
                case ("POST", "update"):
                    _updateRequests.Add(device.Id);
                    if (UpdateBrings is { } version)
                    {
                        // The host goes away to install, and comes back with the new version.
                        device.Version = version;
                        device.AwayListings = ListingsAwayForAnUpdate;
                    }

                    return Json(HttpStatusCode.OK, new DeviceUpdateResponse(true));
                case ("POST", "windows-pairs"):
                    var pair = JsonSerializer.Deserialize<WindowsPairRequest>(body, RestJson.Options);
                    if (pair is null)
                    {
                        return Json(HttpStatusCode.BadRequest, new { error = "no nonce" });
                    }

                    var proof = Convert.ToBase64String(RandomNumberGenerator.GetBytes(ProofSize));
                    _pairRequests.Add((device.Id, body, pair, proof));
                    return Json(HttpStatusCode.OK, new WindowsPairResponse(proof));
            }
        }

        // api/v1/added-pcs/{number}
        if (parts.Length == 4 && AddedPcs is not null && path.StartsWith(RestRoutes.AddedPcs + "/", StringComparison.Ordinal))
        {
            var number = parts[3];
            var added = AddedPcs.FindIndex(pc => pc.Number == number);
            switch (method)
            {
                case "PUT":
                    var label = JsonSerializer.Deserialize<AddPcRequest>(body, RestJson.Options)?.Label;
                    label = string.IsNullOrWhiteSpace(label) ? null : label;
                    if (added >= 0)
                    {
                        AddedPcs[added] = AddedPcs[added] with { Label = label };
                        return Json(HttpStatusCode.OK, AddedPcs[added]);
                    }

                    if (!OtherPcs.TryGetValue(number, out var online))
                    {
                        return Json(HttpStatusCode.NotFound, new { error = "No PC has this number." });
                    }

                    // Not let in yet: no name and no owner to tell.
                    var pc = new AddedPcInfo(number, label, true, online, null!, null!, DateTimeOffset.UtcNow);
                    AddedPcs.Add(pc);
                    return Json(HttpStatusCode.OK, pc);
                case "DELETE" when added >= 0:
                    AddedPcs.RemoveAt(added);
                    return Status(HttpStatusCode.NoContent);
            }
        }

        // api/v1/vault/items/{id}
        if (parts.Length == 5 && path.StartsWith(RestRoutes.Vault + "/items/", StringComparison.Ordinal))
        {
            return VaultItemAnswer(method, Subject(token), parts[4], body);
        }

        return Json(HttpStatusCode.NotFound, new { error = "no such route" });
    }

    /// <summary>The items of the account's vault newer than the version asked for.</summary>
    private HttpResponseMessage Vault(string subject, string query)
    {
        long since = 0;
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (pair.StartsWith("since=", StringComparison.Ordinal))
            {
                long.TryParse(pair["since=".Length..], System.Globalization.CultureInfo.InvariantCulture, out since);
            }
        }

        var items = VaultOf(subject).Values.Where(item => item.Version > since).OrderBy(item => item.Version).ToArray();
        long version = VaultOf(subject).Values.Select(item => item.Version).DefaultIfEmpty(0).Max();
        return Json(HttpStatusCode.OK, new VaultResponse(version, items));
    }

    /// <summary>Keeps or deletes one item, unless the version it was changed from is not the one kept.</summary>
    private HttpResponseMessage VaultItemAnswer(string method, string subject, string id, string body)
    {
        VaultOf(subject).TryGetValue(id, out var current);
        switch (method)
        {
            case "PUT":
                var put = JsonSerializer.Deserialize<VaultPutRequest>(body, RestJson.Options);
                if (put is null)
                {
                    return Json(HttpStatusCode.BadRequest, new { error = "no item" });
                }

                if ((current?.Version ?? 0) != put.Expected)
                {
                    return current is null
                        ? Json(HttpStatusCode.NotFound, new { error = "no such item" })
                        : Json(HttpStatusCode.Conflict, new VaultConflict("conflict", current));
                }

                var kept = new VaultItem(id, put.Kind, ++_vaultVersion, false, put.Data.Clone(), DateTimeOffset.UtcNow);
                Store(subject, kept);
                return Json(HttpStatusCode.OK, kept);
            case "DELETE" when current is not null:
                var deleted = current with { Version = ++_vaultVersion, Deleted = true, Data = null, UpdatedAt = DateTimeOffset.UtcNow };
                Store(subject, deleted);
                return Json(HttpStatusCode.OK, deleted);
            default:
                return Json(HttpStatusCode.NotFound, new { error = "no such item" });
        }
    }

    private Dictionary<string, VaultItem> VaultOf(string subject)
    {
        if (!_vaults.TryGetValue(subject, out var vault))
        {
            _vaults[subject] = vault = new(StringComparer.Ordinal);
        }

        return vault;
    }

    private void Store(string subject, VaultItem item) => VaultOf(subject)[item.Id] = item;

    /// <summary>A device as a listing shows it; one that is away counts one listing down.</summary>
    private DeviceInfo Listed(Device device)
    {
        bool online = device.Online && device.AwayListings == 0;
        if (device.AwayListings > 0)
        {
            device.AwayListings--;
        }

        if (online)
        {
            device.LastSeen = DateTimeOffset.UtcNow;
        }

        return new DeviceInfo(device.Id, device.Name, online, device.IdentityKey, device.LastSeen, device.Version,
            [.. device.Features, .. device.Traits], null, device.Label, "windows-x64");
    }

    private Device? Find(string id) => _devices.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));

    private Device NewDevice(string id)
    {
        var device = new Device(id);
        _devices.Add(device);
        return device;
    }

    /// <summary>The account a bearer is of: the subject in its payload.</summary>
    private static string Subject(string token)
    {
        var parts = token.Split('.');
        try
        {
            if (parts.Length >= 2)
            {
                using var payload = JsonDocument.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[1]));
                if (payload.RootElement.TryGetProperty("sub", out var sub) && sub.GetString() is { } subject)
                {
                    return subject;
                }
            }
        }
        catch (Exception failure) when (failure is FormatException or JsonException)
        {
        }

        return token;
    }

    private static HttpResponseMessage Json<T>(HttpStatusCode status, T body) => new(status)
    {
        Content = new StringContent(JsonSerializer.Serialize(body, RestJson.Options), Encoding.UTF8, "application/json"),
    };

    private static HttpResponseMessage Status(HttpStatusCode status) => new(status);

    /// <summary>One device of the account, as the server keeps it.</summary>
    private sealed class Device(string id)
    {
        public string Id { get; } = id;
        public string Name { get; set; } = id;
        public string? Label { get; set; }
        public bool Online { get; set; } = true;
        public string? Version { get; set; }
        public string[] Features { get; set; } = [];
        public string[] Traits { get; set; } = [];
        public int AwayListings { get; set; }
        public DateTimeOffset? LastSeen { get; set; }
        public string IdentityKey { get; } = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
    }
}
