/*
 * Part of the stand-in for the Galnevia server, which cannot be had: the PCs an account added by
 * their nine-digit number (Galnevia.Protocol's AddedPcs routes, read by Galnevia.Client.Core's GalneviaApi for the window's list),
 * kept per account in added-pcs.json in the data directory (written whole through Galnevia.Crypto's
 * AtomicFile). Adding one already on the list renames it. A PC is listed online while its host
 * holds its signalling socket; its name and owner are told once its host trusts the account
 * (host.trust, under the account's key), empty before. Refusals are Galnevia.Protocol's AddedPcErrors.
 */
using Galnevia.Protocol.Rest;

namespace GalneviaServer;

internal sealed class AddedPcs
{
    /// <summary>How many PCs one account's list holds, as AddedPcErrors.Full says.</summary>
    private const int Most = 100;

    /// <summary>One PC on an account's list: what the account gave it, not what the PC is.</summary>
    private sealed record Added(string Number, string? Label, DateTimeOffset AddedAt);

    private readonly object _gate = new();
    private readonly string _path;
    private readonly Dictionary<string, List<Added>> _lists;
    private readonly Accounts _accounts;
    private readonly Devices _devices;

    public AddedPcs(string dataDirectory, Accounts accounts, Devices devices)
    {
        (_path, _accounts, _devices) = (Path.Combine(dataDirectory, "added-pcs.json"), accounts, devices);
        _lists = DataFile.Read<Dictionary<string, List<Added>>>(_path) ?? [];
    }

    public void Map(WebApplication app)
    {
        const string one = RestRoutes.AddedPcs + "/{number}";

        app.MapGet(RestRoutes.AddedPcs, (HttpRequest request) => _accounts.Bearer(request) is { } account
            ? Results.Ok(Change(account, list => list.Select(added => Info(account, added, true)).ToArray(), keep: false))
            : Api.NotSignedIn());

        app.MapPut(one, (string number, AddPcRequest body, HttpRequest request) =>
        {
            if (_accounts.Bearer(request) is not { } account)
                return Api.NotSignedIn();
            if (DeviceNumber.Normalize(number) is not { } digits)
                return Api.Refuse(StatusCodes.Status400BadRequest, AddedPcErrors.BadNumber);
            var label = string.IsNullOrWhiteSpace(body.Label) ? null : body.Label.Trim();
            var pc = _devices.Numbered(digits);
            return Change(account, list =>
            {
                var at = list.FindIndex(added => added.Number == digits);
                if (at >= 0)
                {
                    list[at] = list[at] with { Label = label };
                    return Results.Ok(Info(account, list[at], true));
                }
                if (pc is null)
                    return Api.Refuse(StatusCodes.Status404NotFound, AddedPcErrors.NoSuchPc);
                if (pc.Owner == account)
                    return Api.Refuse(StatusCodes.Status409Conflict, AddedPcErrors.OwnPc);
                if (list.Count >= Most)
                    return Api.Refuse(StatusCodes.Status409Conflict, AddedPcErrors.Full);
                list.Add(new Added(digits, label, DateTimeOffset.UtcNow));
                return Results.Ok(Info(account, list[^1], false));
            });
        });

        app.MapDelete(one, (string number, HttpRequest request) => _accounts.Bearer(request) is not { } account ? Api.NotSignedIn()
            : Change(account, list => list.RemoveAll(added => added.Number == DeviceNumber.Normalize(number)) > 0)
                ? Results.NoContent()
                : Api.Refuse(StatusCodes.Status404NotFound, "Your list has no PC with this number."));
    }

    /// <summary>The PC as the account's list shows it: the host's socket for online, its name and owner once it trusts the account.</summary>
    private AddedPcInfo Info(string account, Added added, bool exists)
    {
        var pc = _devices.Numbered(added.Number);
        var key = Signaling.AccountKey(account);
        var trusts = pc?.Trusted?.Any(trusted => trusted.AccountKey == key) == true;
        return new AddedPcInfo(added.Number, added.Label, exists, pc?.Online == true,
            trusts ? pc!.Name : "", trusts ? pc!.Owner : "", added.AddedAt, pc?.Platform);
    }

    /// <summary>Reads or changes the account's list under the lock, keeping every list whole after a change.</summary>
    private T Change<T>(string account, Func<List<Added>, T> change, bool keep = true)
    {
        lock (_gate)
        {
            var result = change(_lists.TryGetValue(account, out var list) ? list : _lists[account] = []);
            if (keep)
                DataFile.Write(_path, _lists);
            return result;
        }
    }
}
