/*
 * A stand-in for the Galnevia server, which cannot be had: a plain server that lets the project's
 * own code run against it, written from the calls that code makes. It keeps the accounts given on
 * its command line, signs them in with their password or through its own identity service pages,
 * enrolls hosts and lists them as devices of their account, and keeps in its data directory what
 * must outlive a restart, brokers sessions from a window to a host over its signalling sockets and
 * Galnevia.Transport's rendezvous relay, and signs their tickets. It keeps each account's PCs added by number, its
 * journal of sessions and its vault, signs Windows pair proofs and serves the builds of a folder.
 * It listens only where its command line says.
 */
using System.Net;
using System.Text.Json.Serialization;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Rest;
using Galnevia.Transport.Rendezvous;
using GalneviaServer;

var builder = WebApplication.CreateBuilder(args);
var settings = Settings.Read(builder.Configuration);
if (settings is null)
{
    Console.Error.WriteLine(Settings.Usage);
    return 2;
}

builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// The answers are written as Galnevia.Protocol's RestJson writes them: web names, null fields left out.
builder.Services.ConfigureHttpJsonOptions(options =>
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
var app = builder.Build();

Directory.CreateDirectory(settings.DataDirectory);
using var tokenKey = IdentityKeyFile.LoadOrCreate(Path.Combine(settings.DataDirectory, "token.key"));
var accounts = new Accounts(settings.Accounts, tokenKey);
var devices = new Devices(settings.DataDirectory);
var journal = new Journal(settings.DataDirectory);
// The tickets' key is made on the first start; a build that carries its public half accepts them.
using var ticketKey = IdentityKeyFile.LoadOrCreate(Path.Combine(settings.DataDirectory, "ticket.key"));
using var tickets = TicketSigner.FromPkcs8(ticketKey.ExportPkcs8PrivateKey());
await using var relay = new UdpRendezvousRelayServer(settings.Udp, log: text => app.Logger.LogInformation("{Relay}", text));
relay.Start();

Api.Map(app, settings, accounts, devices, tickets);
new Vault(settings.DataDirectory).Map(app, accounts);
journal.Map(app, accounts);
var signaling = new Signaling(accounts, devices, tickets, relay, journal, app.Logger);
signaling.Map(app);
Updates.Map(app, settings, accounts, devices, tickets, signaling);
new AddedPcs(settings.DataDirectory, accounts, devices).Map(app);
if (settings.Mode == AuthModes.Oidc)
{
    Identity.Map(app, accounts);
}

app.Logger.LogInformation("Galnevia stand-in server: mode {Mode}, accounts {Accounts}, data in {Data}",
    settings.Mode, string.Join(", ", settings.Accounts.Keys), settings.DataDirectory);
Console.WriteLine($"Tickets are signed with the key a build takes as: -p:GalneviaTicketKey={tickets.PublicKey.ToBase64()}");
app.Run();
return 0;

namespace GalneviaServer
{
    /// <summary>What the command line gives: where to keep the data, the sign-in mode and the accounts.</summary>
    internal sealed record Settings(string DataDirectory, string Mode, IReadOnlyDictionary<string, string> Accounts, IPEndPoint Udp)
    {
        /// <summary>The folder of the builds (--updates), one folder per update channel; null when none is named.</summary>
        public string? Updates { get; init; }

        public const string Usage =
            "usage: GalneviaServer --urls <http://address:port> --udp <address:port> --data <directory> --accounts <name:password,...> [--mode local|oidc] [--updates <directory>]\n" +
            "  --udp: where the rendezvous relay of the sessions listens;\n" +
            "  --updates: the builds, a folder per channel (stable, dev...) holding files named Galnevia-<version>.exe;\n" +
            "  --mode local (the default): the server keeps the accounts' passwords itself (auth/login, enroll --user);\n" +
            "  --mode oidc: people sign in at this server's own identity service pages; hosts enroll with a code.";

        /// <summary>The settings, or null when one is missing or unreadable.</summary>
        public static Settings? Read(IConfiguration configuration)
        {
            var mode = configuration["mode"] ?? AuthModes.Local;
            var accounts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in (configuration["accounts"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = pair.IndexOf(':');
                if (colon <= 0 || colon == pair.Length - 1)
                    return null;
                accounts[pair[..colon].Trim()] = pair[(colon + 1)..];
            }

            return string.IsNullOrEmpty(configuration["urls"]) || configuration["data"] is not { Length: > 0 } data
                || accounts.Count == 0 || mode is not (AuthModes.Local or AuthModes.Oidc)
                || !IPEndPoint.TryParse(configuration["udp"] ?? "", out var udp) || udp.Port == 0
                ? null
                : new Settings(Path.GetFullPath(data), mode, accounts, udp)
                {
                    Updates = configuration["updates"] is { Length: > 0 } updates ? Path.GetFullPath(updates) : null,
                };
        }
    }
}
