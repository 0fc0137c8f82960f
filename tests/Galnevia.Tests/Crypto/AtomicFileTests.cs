using Galnevia.Crypto;

namespace Galnevia.Tests.Crypto;

/// <summary>Small files written whole, read with a cap, locked, and the stores built on them.</summary>
public sealed class AtomicFileTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("galnevia-crypto-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    string At(string name) => Path.Combine(_dir, name);

    [Fact]
    public void CreatingKeepsAnExistingFile_OverwritingReplacesIt_AndNoTemporaryStays()
    {
        string path = At("file");

        Assert.True(AtomicFile.Write(path, "one"u8, overwrite: false));
        Assert.False(AtomicFile.Write(path, "two"u8, overwrite: false));
        Assert.Equal("one"u8.ToArray(), AtomicFile.Read(path, 16));
        Assert.True(AtomicFile.Write(path, "three"u8, overwrite: true));
        Assert.Equal("three"u8.ToArray(), AtomicFile.Read(path, 16));
        Assert.Equal([path], Directory.GetFiles(_dir));
        Assert.Throws<InvalidDataException>(() => AtomicFile.Read(path, 4));
    }

    [Fact]
    public void AnOwnerOnlyFileIsWrittenSo_AndOneOthersMayReadIsRefused()
    {
        if (OperatingSystem.IsWindows()) return;
        string path = At("secret");

        AtomicFile.Write(path, "x"u8, ownerOnly: true);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        Assert.Equal("x"u8.ToArray(), AtomicFile.Read(path, 16, requireOwnerOnly: true));

        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.OtherRead);
        Assert.Throws<InvalidDataException>(() => AtomicFile.Read(path, 16, requireOwnerOnly: true));
    }

    [Fact]
    public void ALockIsHeldByOneOwnerAtATime()
    {
        string path = At("lock");

        using (AtomicFile.Lock(path, TimeSpan.FromSeconds(1)))
        {
            Assert.Throws<IOException>(() => AtomicFile.Lock(path, TimeSpan.FromMilliseconds(50)));
        }

        using var again = AtomicFile.Lock(path, TimeSpan.FromSeconds(1));
        Assert.False(again.IsInvalid);
    }

    [Fact]
    public void AnIdentityKeyFileGivesTheSameKeyEveryTime()
    {
        string path = At("identity.pem");

        using var created = IdentityKeyFile.LoadOrCreate(path);
        using var loaded = IdentityKeyFile.LoadOrCreate(path);
        Assert.Equal(created.PublicKey, loaded.PublicKey);

        File.WriteAllText(At("cert.pem"), "-----BEGIN CERTIFICATE-----\nAAAA\n-----END CERTIFICATE-----\n");
        Assert.Throws<InvalidDataException>(() => IdentityKeyFile.Load(At("cert.pem")));
    }

    [Fact]
    public void APinnedHostIsTrustedOnFirstUse_AndAnotherKeyForItIsRefused()
    {
        using var host = IdentityKey.Generate();
        using var impostor = IdentityKey.Generate();
        var store = new PinnedHostStore(At("pins/hosts.json"));

        Assert.Equal(PinCheckResult.FirstUse, store.Check("device", host.PublicKey));
        Assert.Equal(PinCheckResult.Match, new PinnedHostStore(store.Path).Check("device", host.PublicKey));
        Assert.Equal(PinCheckResult.Mismatch, store.Check("device", impostor.PublicKey));
        Assert.True(store.TryGet("device", out var pinned));
        Assert.Equal(host.PublicKey, pinned);

        File.WriteAllText(store.Path, "{\"version\":1,\"hosts\":{\"device\":\"not a key\"}}");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(store.Path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        Assert.Throws<InvalidDataException>(() => store.TryGet("device", out _));
    }
}
