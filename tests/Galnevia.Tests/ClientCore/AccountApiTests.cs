/*
 * Tests the account client against an in-process HTTP handler instead of a network server: each
 * GalneviaApi is built over Handler, which records request paths and returns whatever its function
 * answers. The first test covers the bearer token and how a refusal's status and detail reach the
 * caller. The second covers a 503 becoming VaultOffException and a sync outcome of Off. The third
 * runs VaultSync between an in-memory VaultServer, with one version counter and guarded writes,
 * and LocalNotes, with the VaultCache file kept in a per-test temporary folder.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Galnevia.Client.Core;
using Galnevia.Client.Core.Vault;
using Galnevia.Protocol.Rest;

namespace Galnevia.Tests.ClientCore;

/// <summary>GalneviaApi against a server on a handler, and a vault run through it.</summary>
public sealed class AccountApiTests : IDisposable
{
    /// <summary>
    /// The host is never contacted, because every request goes to a Handler that answers in memory.
    /// </summary>
    static readonly Uri Server = new("https://galnevia.test/");
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder for cache files, and
    /// Dispose deletes it recursively.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("galnevia-vault-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Devices_are_listed_with_the_bearer_token_and_refusals_carry_their_status()
    {
        var server = new Handler(request =>
        {
            // Authorization is judged only by the header's parameter, so a missing header or any
            // token other than "token-1" gets 403 with an ErrorResponse body.
            if (request.Headers.Authorization?.Parameter != "token-1")
                return Answer(HttpStatusCode.Forbidden, new ErrorResponse("not yours"));
            return Answer(HttpStatusCode.OK, new[] { new DeviceInfo("d1", "Office", true, "key", null, Number: "123 456") });
        });
        using var api = new GalneviaApi(Server, server, new StaticAccessTokenProvider("token-1"));

        var devices = await api.GetDevicesAsync();
        Assert.Equal(("d1", "Office", "123 456"), (devices[0].DeviceId, devices[0].Name, devices[0].Number));
        // Handler records only the absolute path, so this checks the route resolved against Server
        // and ignores host and query.
        Assert.Equal("/api/v1/devices", server.Requests[0]);

        // The explicit "token-2" is expected to replace the provider's token for this call. The
        // handler refuses it, and the exception must carry both the 403 status and the body's
        // detail text.
        var refused = await Assert.ThrowsAsync<GalneviaApiException>(() => api.GetDevicesAsync("token-2"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("not yours", refused.Detail);
    }

    [Fact]
    public async Task A_server_with_the_vault_off_says_so_and_the_sync_reports_off()
    {
        // Every request gets the same 503, whatever its path or method.
        var server = new Handler(_ => Answer(HttpStatusCode.ServiceUnavailable, new ErrorResponse("The vault is off on this server.")));
        using var api = new GalneviaApi(Server, server, new StaticAccessTokenProvider("t"));

        // ThrowsAsync matches the exact type, so the 503 must surface as VaultOffException itself.
        await Assert.ThrowsAsync<VaultOffException>(() => api.GetVaultAsync(0));
        var sync = new VaultSync(api, new LocalNotes(), new VaultCache(Path.Combine(_folder, "vault.bin")));
        // The sync is expected to absorb the same refusal and report Off rather than throw.
        Assert.Equal(VaultSyncOutcome.Off, (await sync.SyncAsync("alice")).Outcome);
    }

    [Fact]
    public async Task The_vault_round_trips_between_this_PC_and_the_server()
    {
        // VaultServer starts at version 0, so this first Put gives login-a version 1.
        var vault = new VaultServer();
        vault.Put("login-a", Login("a", "first"));
        using var api = new GalneviaApi(Server, new Handler(vault.Answer), new StaticAccessTokenProvider("t"));
        var local = new LocalNotes();
        local.Items["login-b"] = Login("b", "mine");
        var cache = new VaultCache(Path.Combine(_folder, "vault.bin"));
        var sync = new VaultSync(api, local, cache);

        // First run: the server's item comes here, this PC's goes up.
        var first = await sync.SyncAsync("alice");
        Assert.Equal(VaultSyncOutcome.Done, first.Outcome);
        Assert.True(local.Items.ContainsKey("login-a"));
        Assert.True(vault.Items.ContainsKey("login-b"));
        var saved = cache.Load();
        Assert.Equal(VaultCacheStatus.Ok, saved.Status);
        // The cache is written during the sync and must hold both items afterwards. Order() sorts
        // the keys so the check does not depend on dictionary order.
        Assert.Equal(["login-a", "login-b"], saved.State!.Items.Keys.Order());

        // Second run: a change on the server comes down, a deletion here goes up.
        vault.Put("login-a", Login("a", "second"));
        local.Items.Remove("login-b");
        Assert.Equal(VaultSyncOutcome.Done, (await sync.SyncAsync("alice")).Outcome);
        Assert.Equal("second", local.Items["login-a"].GetProperty("password").GetString());
        // The local removal must reach the server as a DELETE. VaultServer keeps the item as a
        // tombstone with Deleted set and a new version, instead of dropping it.
        Assert.True(vault.Items["login-b"].Deleted);
        // Every Put, deletions included, raises the server counter, so the cache must record the
        // version reached after the deletion went up.
        Assert.Equal(vault.Version, cache.Load().State!.Version);
    }

    /// <summary>
    /// Item data is serialized with the same options the REST layer uses, so server and local items
    /// share one JSON shape and the "password" property can be read back.
    /// </summary>
    static JsonElement Login(string user, string password) => JsonSerializer.SerializeToElement(
        new VaultWindowsLogin(user, password, "", DateTimeOffset.UnixEpoch), RestJson.Options);

    static HttpResponseMessage Answer<T>(HttpStatusCode status, T body) =>
        new(status) { Content = JsonContent.Create(body, options: RestJson.Options) };

    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        /// <summary>
        /// The path is recorded before answering, so Requests also lists calls whose answer was an
        /// error.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>A vault as the server keeps it: one version counter, guarded writes.</summary>
    sealed class VaultServer
    {
        public Dictionary<string, VaultItem> Items { get; } = [];
        public long Version { get; private set; }

        /// <summary>
        /// Version is incremented before storing, so each write gets a fresh, highest number. A
        /// deletion stores null data whatever was passed.
        /// </summary>
        public VaultItem Put(string id, JsonElement? data, bool deleted = false) =>
            Items[id] = new VaultItem(id, "windows-login", ++Version, deleted, deleted ? null : data, DateTimeOffset.UtcNow);

        public HttpResponseMessage Answer(HttpRequestMessage request)
        {
            var path = request.RequestUri!.AbsolutePath;
            // The id is the unescaped last path segment. GET requests ignore it.
            var id = Uri.UnescapeDataString(path[(path.LastIndexOf('/') + 1)..]);
            if (request.Method == HttpMethod.Get)
            {
                // The number after the first '=' of the query is taken as the version the client
                // already has. For example, 0 returns every item, and the current Version returns
                // none; the response always carries the current counter.
                var since = long.Parse(request.RequestUri.Query.Split('=')[1]);
                return AccountApiTests.Answer(HttpStatusCode.OK,
                    new VaultResponse(Version, Items.Values.Where(item => item.Version > since).ToList()));
            }
            // Deletion is unconditional: no expected version is checked.
            if (request.Method == HttpMethod.Delete)
                return AccountApiTests.Answer(HttpStatusCode.OK, Put(id, null, deleted: true));
            // Any method other than GET and DELETE is treated as a put. The body is read
            // synchronously because the answer function is synchronous.
            var put = request.Content!.ReadFromJsonAsync<VaultPutRequest>(RestJson.Options).Result!;
            // A missing item counts as version 0, so creating an item needs Expected 0.
            var expected = Items.TryGetValue(id, out var current) ? current.Version : 0;
            // On a mismatch, the answer is 409 with the server's current copy of the item.
            return put.Expected == expected
                ? AccountApiTests.Answer(HttpStatusCode.OK, Put(id, put.Data))
                : AccountApiTests.Answer(HttpStatusCode.Conflict, new VaultConflict("conflict", current!));
        }
    }

    /// <summary>This PC's notes, in memory.</summary>
    sealed class LocalNotes : IVaultLocal
    {
        public Dictionary<string, JsonElement> Items { get; } = [];

        public IReadOnlyList<VaultLocalItem> ReadAll() =>
            Items.Select(item => new VaultLocalItem(item.Key, "windows-login", item.Value)).ToList();

        public void Apply(VaultItem live)
        {
            // Tombstones and items without data are skipped, so a server-side deletion never
            // removes a local note here. Clone keeps the stored element usable after its source
            // document is gone.
            if (!live.Deleted && live.Data is { } data)
                Items[live.Id] = data.Clone();
        }

        public void Remove(string id, string kind) => Items.Remove(id);
        public void Clear() => Items.Clear();

        /// <summary>
        /// Each remote item goes through Apply, so deleted ones are skipped here too.
        /// </summary>
        public void MigrateOnto(IReadOnlyList<VaultItem> remote)
        {
            foreach (var item in remote)
                Apply(item);
        }
    }
}
