/*
 * Part of the stand-in for the Galnevia server, which cannot be had: the builds that Galnevia.Updates's
 * UpdateClient asks for (the window's start-up update and its update signal, the host's updater,
 * the window before it connects to an older PC), served from the folder named by --updates, one
 * folder per channel as Galnevia.Protocol's UpdateChannels names them ("stable", "dev", "stable-mac-arm64"...).
 * A build is a file named Galnevia-<version>.exe, the name Galnevia's StartupUpdate takes a build by;
 * the version in its name is the one its UpdateInfo gives, and the latest is the build whose
 * version Galnevia.Updates's BuildVersion orders last. The UpdateInfo carries the file's size and SHA-256,
 * computed when asked, and Galnevia.Crypto's TicketSigner.SignBuild over the version and that hash. No folder
 * or no build is a 404, which the callers read as no newer build. A request with a wait (the
 * update signal's) is held until a build other than the one it knows is out, or the wait ends.
 * Also: an account asks a host of its own to update now (Galnevia.Client.Core's GalneviaApi.RequestHostUpdateAsync),
 * which is a host.update on the host's socket when it is online.
 */
using System.Security.Cryptography;
using Galnevia.Crypto.Tickets;
using Galnevia.Protocol.Rest;
using Galnevia.Protocol.Signaling;
using Galnevia.Updates;

namespace GalneviaServer;

internal static class Updates
{
    private const string Prefix = "Galnevia-";
    private const string Suffix = ".exe";

    /// <summary>A build in a channel's folder.</summary>
    private sealed record Build(string Path, BuildVersion Version);

    public static void Map(WebApplication app, Settings settings, Accounts accounts, Devices devices, TicketSigner tickets,
        Signaling signaling)
    {
        app.MapGet(RestRoutes.Updates + "/{channel}/latest", async (string channel, HttpRequest request, CancellationToken aborted) =>
        {
            var known = request.Query[UpdateQuery.Known].ToString();
            var until = DateTimeOffset.UtcNow.AddSeconds(int.TryParse(request.Query[UpdateQuery.Wait], out var wait)
                ? Math.Clamp(wait, 0, UpdateQuery.MaxWaitSeconds) : 0);
            var latest = Latest(settings.Updates, channel);
            while ((latest?.Version.Text ?? "") == known && DateTimeOffset.UtcNow < until)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), aborted);
                latest = Latest(settings.Updates, channel);
            }
            if (latest is not { } build)
                return NoBuild();
            var file = new FileInfo(build.Path);
            await using var bytes = file.OpenRead();
            var sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(bytes, aborted));
            return Results.Ok(new UpdateInfo(build.Version.Text, file.Name, bytes.Length, sha256, file.LastWriteTimeUtc,
                Signature: tickets.SignBuild(build.Version.Text, sha256)));
        });

        app.MapGet(RestRoutes.Updates + "/{channel}/{file}", (string channel, string file) =>
            Builds(settings.Updates, channel).FirstOrDefault(build => Path.GetFileName(build.Path) == file) is { } build
                ? Results.File(build.Path, "application/octet-stream", enableRangeProcessing: true)
                : NoBuild());

        app.MapPost(RestRoutes.Devices + "/{id}/update", async (string id, HttpRequest request) =>
        {
            if (Api.Unowned(accounts, devices, request, id, out var device) is { } refusal)
                return refusal;
            var sent = await signaling.SendToHostAsync(device!.Id, new HostUpdateSignal(Guid.NewGuid().ToString("N")));
            app.Logger.LogInformation("Device {Id} ({Name}) asked to update: {Sent}", device.Id, device.Name,
                sent ? "host.update sent" : "it is offline");
            return Results.Ok(new DeviceUpdateResponse(sent));
        });
    }

    /// <summary>The build of the channel whose version is the latest, or null.</summary>
    private static Build? Latest(string? folder, string channel) => Builds(folder, channel).MaxBy(build => build.Version);

    /// <summary>The builds in the channel's folder: files named Galnevia-&lt;version&gt;.exe.</summary>
    private static IEnumerable<Build> Builds(string? folder, string channel)
    {
        var path = folder is null || !UpdateChannels.IsValidName(channel) ? null : Path.Combine(folder, channel);
        if (path is null || !Directory.Exists(path))
            yield break;
        foreach (var file in Directory.EnumerateFiles(path))
        {
            var name = Path.GetFileName(file);
            if (name.StartsWith(Prefix, StringComparison.Ordinal) && name.EndsWith(Suffix, StringComparison.Ordinal)
                && BuildVersion.Parse(name[Prefix.Length..^Suffix.Length]) is { } version)
                yield return new Build(file, version);
        }
    }

    private static IResult NoBuild() => Api.Refuse(StatusCodes.Status404NotFound, "No build is out on this channel.");
}
