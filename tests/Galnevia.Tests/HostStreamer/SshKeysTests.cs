/*
 * Tests drive an SshServerAdapter over a fresh temporary data directory whose account at the PC is
 * "alice". They check that keys marked by other accounts each get their own loopback source
 * address in a keys-only file. They check that freed addresses are not dealt again, that marks are
 * kept per account, and that the owner installing the same key takes it over. A second adapter
 * built on the same directory reads back the record the first one wrote, which is how the tests
 * check what survives a new start.
 */
using System.Net;
using Galnevia.Host.Runtime.Tunnels;
using Galnevia.Host.Streamer.Platform;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Tests.HostStreamer;

/// <summary>
/// The SSH server adapter's key files in a made-up data directory: marked keys, the source
/// addresses of the keys-only port, and the owner's own keys taking marked ones over.
/// </summary>
public sealed class SshKeysTests : IDisposable
{
    /// <summary>
    /// KeyA is a complete key line with a trailing comment field. KeyB's base64 body is built from
    /// the 51 bytes 1 to 51, so the two keys never match.
    /// </summary>
    private const string KeyA = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIK4Vt3n5Y1xhnXzQj6bq9eQhG0pWcpz5Rxl1VtKQ4J2C laptop";
    private static readonly string KeyB = "ssh-ed25519 " + Convert.ToBase64String(Enumerable.Range(1, 51).Select(i => (byte)i).ToArray());

    /// <summary>
    /// Each test instance gets its own directory, removed in Dispose, so no record, address or key
    /// file leaks between tests.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("galnevia-ssh-").FullName;

    public void Dispose() => Directory.Delete(_data, recursive: true);

    private SshServerAdapter Server() => new(_data, NullLogger.Instance, () => "alice");

    /// <summary>
    /// Only the account differs between marks; the other fields stay fixed, so any difference in
    /// outcome comes from the account alone.
    /// </summary>
    private static SshKeyMark Mark(string account) => new(account, "Ann", "laptop", DateTimeOffset.UtcNow);

    /// <summary>
    /// This is alice's keys-only file, where each marked key sits behind a from="address" option.
    /// </summary>
    private string AskedFile => Path.Combine(SshServerLayout.AskedKeysDirectory(_data), "alice");

    [Fact]
    public async Task Each_marked_account_gets_its_own_source_address_and_a_freed_one_is_not_dealt_again()
    {
        var ssh = Server();
        var installed = await ssh.InstallMarkedKeyAsync("", KeyA, Mark("acct-a"), default);
        Assert.Equal(SshKeyInstallOutcome.Installed, installed.Outcome);
        Assert.Equal("alice", installed.User);
        await ssh.InstallMarkedKeyAsync("alice", KeyB, Mark("acct-b"), default);

        Assert.Equal(IPAddress.Parse("127.64.0.2"), ssh.AskedSourceAddressOf("acct-a"));
        Assert.Equal(IPAddress.Parse("127.64.0.3"), ssh.AskedSourceAddressOf("acct-b"));
        Assert.Contains($"from=\"127.64.0.2\" {KeyA}\n", File.ReadAllText(AskedFile));

        // Removal must name the same account that marked the key. Removal frees the address and
        // strips the key from both the authorized file and the keys-only file.
        var removed = await ssh.RemoveMarkedKeyAsync("alice", KeyA, "acct-a", default);
        Assert.Equal(SshKeyRemoveOutcome.Removed, removed.Outcome);
        Assert.Null(ssh.AskedSourceAddressOf("acct-a"));
        Assert.DoesNotContain("AAAAC3", File.ReadAllText(Path.Combine(SshServerLayout.AuthorizedKeysDirectory(_data), "alice")));
        Assert.DoesNotContain("127.64.0.2", File.ReadAllText(AskedFile));

        // A new start reads the record back; the account gets a fresh address.
        await Server().InstallMarkedKeyAsync("", KeyA, Mark("acct-a"), default);
        Assert.Equal(IPAddress.Parse("127.64.0.4"), Server().AskedSourceAddressOf("acct-a"));
    }

    [Fact]
    public async Task Marked_keys_go_only_to_the_account_at_the_pc_and_stay_with_the_account_that_marked_them()
    {
        var ssh = Server();
        // "bob" is not the account at the PC, so the install is refused with the text below and
        // nothing is written.
        var refused = await ssh.InstallMarkedKeyAsync("bob", KeyA, Mark("acct-a"), default);
        Assert.Equal(SshKeyInstallOutcome.Refused, refused.Outcome);
        Assert.Equal("a key is put in place only for the account at the PC", refused.Text);

        await ssh.InstallMarkedKeyAsync("", KeyA, Mark("acct-a"), default);
        // acct-b did not mark KeyA, so the outcome is NotThere and acct-a's mark stays in the
        // list.
        var other = await ssh.RemoveMarkedKeyAsync("", KeyA, "acct-b", default);
        Assert.Equal(SshKeyRemoveOutcome.NotThere, other.Outcome);
        Assert.Single(await ssh.ListMarkedKeysAsync(default));

        // The owner putting the same key in place makes it the owner's: no mark, no keys-only line.
        var own = await ssh.InstallKeyAsync("alice", KeyA, default);
        Assert.Equal(SshKeyInstallOutcome.AlreadyThere, own.Outcome);
        Assert.Empty(await ssh.ListMarkedKeysAsync(default));
        Assert.False(File.Exists(AskedFile));
        Assert.Null(ssh.AskedSourceAddressOf("acct-a"));
    }

    [Fact]
    public async Task No_marked_key_is_put_in_place_while_the_record_cannot_be_read()
    {
        Directory.CreateDirectory(SshServerLayout.DataDirectory(_data));
        // An unreadable asked-keys.json stands in the place where the adapter keeps its record.
        File.WriteAllText(Path.Combine(SshServerLayout.DataDirectory(_data), "asked-keys.json"), "{ not json");

        var installed = await Server().InstallMarkedKeyAsync("", KeyA, Mark("acct-a"), default);
        Assert.Equal(SshKeyInstallOutcome.Failed, installed.Outcome);
        Assert.Equal("the record of the keys of other accounts cannot be read", installed.Text);
        // The failure comes before any key file is written, so alice gets no authorized keys at
        // all.
        Assert.False(File.Exists(Path.Combine(SshServerLayout.AuthorizedKeysDirectory(_data), "alice")));
    }
}
