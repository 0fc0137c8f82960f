/*
 * Part of the stand-in for the Galnevia server, which cannot be had: the REST routes of Galnevia.Protocol's
 * RestRoutes that the project's code calls (Galnevia.Client.Core's GalneviaApi, Galnevia.Host.Runtime's HostEnrollment, Galnevia.Host.Service's
 * HostLifecyclePublisher, Galnevia.Diagnostics's HttpReportTransport, Galnevia's PairProofRequests), with Galnevia.Protocol's records as
 * bodies. Calls of an account carry its access token as their bearer; a host's own calls carry its
 * id and secret in the device headers. A refusal is an ErrorResponse, whose text the callers show.
 */
using System.IO.Compression;
using System.Text.Json;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Reports;
using Galnevia.Protocol.Rest;

namespace GalneviaServer;

internal static class Api
{
    /// <summary>The name the client is known by at the identity service.</summary>
    public const string ClientId = "galnevia";

    /// <summary>The loopback ports the window's sign-in listens on for the redirect.</summary>
    private static readonly int[] RedirectPorts = [53682, 53683, 53684];

    public static void Map(WebApplication app, Settings settings, Accounts accounts, Devices devices, TicketSigner tickets)
    {
        var log = app.Logger;
        const string device = RestRoutes.Devices + "/{id}";

        app.MapGet(RestRoutes.Health, () => new HealthResponse("ok"));

        app.MapGet(RestRoutes.AuthConfig, (HttpRequest request) => settings.Mode == AuthModes.Oidc
            ? new AuthConfigResponse(AuthModes.Oidc, Issuer(request), ClientId, ["openid", "profile", "offline_access"], RedirectPorts)
            : new AuthConfigResponse(AuthModes.Local));

        if (settings.Mode == AuthModes.Local)
        {
            app.MapPost(RestRoutes.Login, (LoginRequest body) => accounts.Check(body.Username, body.Password)
                ? Results.Ok(new LoginResponse(accounts.Issue(body.Username, Accounts.Access), DateTimeOffset.UtcNow + Accounts.AccessLifetime))
                : Refuse(StatusCodes.Status401Unauthorized, "The account name or the password is wrong."));
        }

        app.MapGet(RestRoutes.Devices, (HttpRequest request) =>
            accounts.Bearer(request) is { } account ? Results.Ok(devices.List(account)) : NotSignedIn());

        app.MapDelete(device, (string id, HttpRequest request) => OfAccount(request, id, (_, found) =>
        {
            devices.Remove(found);
            log.LogInformation("Device {Id} ({Name}) removed by its account", found.Id, found.Name);
            return Results.NoContent();
        }));

        app.MapPut(device + "/label", (string id, DeviceLabelRequest body, HttpRequest request) => OfAccount(request, id, (_, found) =>
        {
            devices.Change(() => found.Label = string.IsNullOrWhiteSpace(body.Label) ? null : body.Label.Trim());
            return Results.NoContent();
        }));

        // Every device here is its owner's alone, and the owner removes a device rather than leaving it.
        app.MapPost(device + "/leave", (string id, HttpRequest request) => OfAccount(request, id, (_, _) =>
            Refuse(StatusCodes.Status403Forbidden, "This device is your own: remove it instead.")));

        // Galnevia's PairProofRequests: a proof, signed with the tickets' key, that the account pairs with the
        // account of Windows whose SID hash it sends, at its own device; Galnevia.Host.Service's pipe of pairs checks it.
        app.MapPost(device + "/windows-pairs", (string id, WindowsPairRequest body, HttpRequest request) => OfAccount(request, id, (account, found) =>
        {
            if (Bytes32(body.Nonce) is not { } nonce || Bytes32(body.SidHash) is not { } sidHash)
                return Refuse(StatusCodes.Status400BadRequest, WindowsPairErrors.BadRequest);
            var proof = tickets.SignPair(Convert.FromHexString(Signaling.AccountKey(account)), Convert.FromHexString(found.Id), nonce, sidHash,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            log.LogInformation("Device {Id} ({Name}): a pair proof given to {Account}", found.Id, found.Name, account);
            return Results.Ok(new WindowsPairResponse(Convert.ToBase64String(proof.Bytes.Span)));
        }));

        app.MapPost(RestRoutes.EnrollDevice, (EnrollDeviceRequest body, HttpRequest request) =>
            accounts.Bearer(request) is { } account ? Enroll(account, body.Name, body.IdentityKey) : NotSignedIn());

        app.MapPost(RestRoutes.EnrollmentCodes, (HttpRequest request) =>
            accounts.Bearer(request) is { } account ? Results.Ok(devices.NewCode(account)) : NotSignedIn());

        app.MapPost(RestRoutes.EnrollWithCode, (EnrollWithCodeRequest body) =>
            devices.Spend(body.Code ?? "") is { } account
                ? Enroll(account, body.Name, body.IdentityKey)
                : Refuse(StatusCodes.Status403Forbidden, "The code is spent, out of date or not one this server gave."));

        app.MapPost(RestRoutes.HostLifecycle, (HostLifecycleEvent body, HttpRequest request) =>
        {
            if (Host(request) is not { } host)
                return NotSignedIn();
            // The event names the connection it was seen on by its presence id: one of an earlier
            // connection arrives late, and says nothing of the one the host holds now.
            log.LogInformation("Host {Name} ({Id}): {Kind} (generation {Generation}, #{Sequence}), {Of}",
                host.Name, host.Id, body.Kind, body.Generation, body.Sequence,
                body.PresenceId is null ? "of no connection" : body.PresenceId == host.Presence ? "of its latest connection" : "of an earlier connection");
            return Results.NoContent();
        });

        // Reports are kept in the data directory: the envelope as JSON, its files beside it.
        var reports = Path.Combine(settings.DataDirectory, "reports");
        app.MapPost(RestRoutes.Reports, async (HttpRequest request) =>
        {
            if (Host(request) is null && accounts.Bearer(request) is null)
                return NotSignedIn();
            Stream body = request.Headers.ContentEncoding == "gzip" ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;
            var envelope = await JsonSerializer.DeserializeAsync<ReportEnvelope>(body, ReportJson.Options);
            if (envelope is null)
                return Refuse(StatusCodes.Status400BadRequest, "The report is empty.");
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(reports, id));
            await File.WriteAllBytesAsync(Path.Combine(reports, id + ".json"), JsonSerializer.SerializeToUtf8Bytes(envelope, ReportJson.Options));
            log.LogInformation("Report {Id}: {Kind} from the {Side} {Title}", id, envelope.Kind, envelope.Side, envelope.Title);
            return Results.Ok(new ReportAccepted(id));
        });

        app.MapPost(RestRoutes.Reports + "/{id}/file", async (string id, HttpRequest request) =>
        {
            if (Host(request) is null && accounts.Bearer(request) is null)
                return NotSignedIn();
            var folder = Path.Combine(reports, Path.GetFileName(id));
            if (!Directory.Exists(folder))
                return Refuse(StatusCodes.Status404NotFound, "No such report.");
            var name = Path.GetFileName(request.GetTypedHeaders().ContentDisposition?.FileName.Value?.Trim('"') ?? "file");
            await using (var file = File.Create(Path.Combine(folder, name)))
                await request.Body.CopyToAsync(file);
            return Results.NoContent();
        });

        IResult Enroll(string account, string? name, string? identityKey)
        {
            if (string.IsNullOrWhiteSpace(name) || !IdentityPublicKey.TryParse(identityKey!, out var key))
                return Refuse(StatusCodes.Status400BadRequest, "A device needs a name and an identity key.");
            var (enrolled, secret) = devices.Enroll(account, name.Trim(), key);
            log.LogInformation("Device {Id} ({Name}) enrolled for {Account}", enrolled.Id, enrolled.Name, account);
            return Results.Ok(new EnrollDeviceResponse(enrolled.Id, secret));
        }

        IResult OfAccount(HttpRequest request, string id, Func<string, Device, IResult> then) =>
            Unowned(accounts, devices, request, id, out var found) ?? then(found!.Owner, found);

        Device? Host(HttpRequest request) =>
            devices.Find(request.Headers[RestRoutes.DeviceIdHeader], request.Headers[RestRoutes.DeviceSecretHeader]);
    }

    /// <summary>The address of this server as the request reached it: the issuer of its identity service.</summary>
    public static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";

    public static IResult Refuse(int status, string text) => Results.Json(new ErrorResponse(text), statusCode: status);

    /// <summary>The 32 bytes a text holds in standard base64, or null.</summary>
    private static byte[]? Bytes32(string? text)
    {
        var bytes = new byte[32];
        return Convert.TryFromBase64String(text ?? "", bytes, out var written) && written == bytes.Length ? bytes : null;
    }

    /// <summary>The refusal of a call about the device of this id: no account signed in, or none of its devices has the id; null, with the device, when one has.</summary>
    public static IResult? Unowned(Accounts accounts, Devices devices, HttpRequest request, string id, out Device? device)
    {
        var account = accounts.Bearer(request);
        device = account is null ? null : devices.Of(account, id);
        return account is null ? NotSignedIn()
            : device is null ? Refuse(StatusCodes.Status404NotFound, "Your account has no such device.")
            : null;
    }

    public static IResult NotSignedIn() => Refuse(StatusCodes.Status401Unauthorized, "Sign in first: the token is missing, out of date or not this server's.");
}
