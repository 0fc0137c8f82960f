/*
 * Part of the stand-in for the Galnevia server, which cannot be had: the enrolled hosts, each a
 * device of one account, kept in devices.json in the data directory (written whole through Galnevia.Crypto's
 * AtomicFile) so that a host keeps its identity and its nine-digit number across a restart; of
 * its secret only the SHA-256 is kept. The one-time enrollment codes live in memory: they last
 * minutes. Whether a device is online is the host's signalling connection (Signaling), which is
 * not kept either.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Galnevia.Crypto;
using Galnevia.Protocol;
using Galnevia.Protocol.Rest;

namespace GalneviaServer;

/// <summary>One enrolled host. Changed only under the lock of <see cref="Devices"/>.</summary>
internal sealed class Device
{
    public required string Id { get; init; }
    public required string SecretHash { get; set; }
    public required string Owner { get; set; }
    public required string Name { get; set; }
    public required string IdentityKey { get; set; }

    /// <summary>The nine digits (Galnevia.Protocol's DeviceNumber) a person of another account asks for it by.</summary>
    public string? Number { get; set; }

    public string? Label { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public string? Version { get; set; }
    public IReadOnlyList<string>? Features { get; set; }
    public string? Platform { get; set; }
    public IReadOnlyList<HostMonitor>? Monitors { get; set; }

    /// <summary>The accounts the host says it trusts (host.trust), kept for the device.</summary>
    public IReadOnlyList<Trusted>? Trusted { get; set; }

    /// <summary>Whether the host holds its signalling connection now.</summary>
    [JsonIgnore] public bool Online { get; set; }

    /// <summary>The presence id given to the host's latest signalling connection (host.welcome).</summary>
    [JsonIgnore] public string? Presence { get; set; }

    /// <summary>The device as the list of its account shows it.</summary>
    public DeviceInfo Listed() =>
        new(Id, Name, Online, IdentityKey, LastSeenAt, Version, Features, Number, Label, Platform ?? "windows-x64", Monitors);
}

/// <summary>One account a host trusts, as its host.trust said.</summary>
internal sealed record Trusted(string AccountKey, string Account, string Client, string? Scope);

internal sealed class Devices
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly object _gate = new();
    private readonly string _path;
    private readonly Dictionary<string, Device> _devices;
    private readonly Dictionary<string, (string Owner, DateTimeOffset Until)> _codes = new(StringComparer.Ordinal);

    public Devices(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "devices.json");
        _devices = DataFile.Read<Device[]>(_path)?.ToDictionary(device => device.Id) ?? [];
    }

    /// <summary>A new device of the account, and the secret that only the host keeps.</summary>
    public (Device Device, string Secret) Enroll(string owner, string name, IdentityPublicKey identityKey)
    {
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var device = new Device
        {
            Id = Guid.NewGuid().ToString("N"), SecretHash = Hash(secret), Owner = owner, Name = name,
            IdentityKey = identityKey.ToBase64(),
        };
        Change(() =>
        {
            while (device.Number is null || _devices.Values.Any(other => other.Number == device.Number))
                device.Number = RandomNumberGenerator.GetInt32(DeviceNumber.Smallest, DeviceNumber.Largest + 1).ToString();
            _devices[device.Id] = device;
        });
        return (device, secret);
    }

    /// <summary>A one-time code that enrolls a device of the account.</summary>
    public EnrollmentCodeResponse NewCode(string owner)
    {
        var code = string.Create(11, 0, static (text, _) =>
        {
            for (var i = 0; i < text.Length; i++)
                text[i] = i == 5 ? '-' : CodeLetters[RandomNumberGenerator.GetInt32(CodeLetters.Length)];
        });
        var until = DateTimeOffset.UtcNow + CodeLifetime;
        lock (_gate)
            _codes[code] = (owner, until);
        return new EnrollmentCodeResponse(code, until);
    }

    /// <summary>The account a code was given to, spending the code; null for a code spent, out of date or never given.</summary>
    public string? Spend(string code)
    {
        lock (_gate)
            return _codes.Remove(code.ToUpperInvariant(), out var given) && given.Until > DateTimeOffset.UtcNow ? given.Owner : null;
    }

    /// <summary>The device whose id and secret these are, or null.</summary>
    public Device? Find(string? id, string? secret)
    {
        lock (_gate)
            return id is not null && secret is not null && _devices.TryGetValue(id, out var device)
                && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(device.SecretHash), Encoding.ASCII.GetBytes(Hash(secret)))
                ? device
                : null;
    }

    /// <summary>The device of the account with this id, or null.</summary>
    public Device? Of(string owner, string id)
    {
        lock (_gate)
            return _devices.TryGetValue(id, out var device) && device.Owner == owner ? device : null;
    }

    /// <summary>The device with this number, of whichever account, or null.</summary>
    public Device? Numbered(string number)
    {
        lock (_gate)
            return _devices.Values.FirstOrDefault(device => device.Number == number);
    }

    /// <summary>The devices of the account as its list shows them.</summary>
    public DeviceInfo[] List(string owner)
    {
        lock (_gate)
            return [.. _devices.Values.Where(device => device.Owner == owner).Select(device => device.Listed())];
    }

    public void Remove(Device device) => Change(() => _devices.Remove(device.Id));

    /// <summary>Changes devices under the lock and keeps the result.</summary>
    public void Change(Action change)
    {
        lock (_gate)
        {
            change();
            DataFile.Write(_path, _devices.Values);
        }
    }

    private static string Hash(string secret) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
}
