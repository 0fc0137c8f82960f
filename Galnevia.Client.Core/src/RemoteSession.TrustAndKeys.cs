/*
 * The requests a client makes of the host's trust list and SSH keys over the session: list, add
 * and remove trust (one trust request at a time, through RequestTrustAsync), attach and detach an
 * SSH key and list the keys (one key request at a time). Each answer is awaited within the link
 * timeout; a host too old for the request, no answer or the end of the session each become a
 * result, never a hang.
 */
using System.Text;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

public sealed partial class RemoteSession
{
    /// <summary>One SSH key request at a time: the answer does not name what it answers.</summary>
    private readonly SemaphoreSlim _sshKeysGate = new(1, 1);

    /// <summary>The trust standing of the Windows account on the host.</summary>
    public async Task<TrustListResult> RequestTrustListAsync(CancellationToken cancellationToken = default)
    {
        var (reply, refusal) = await RequestTrustAsync(new TrustListMessage(0), SessionMessageType.TrustListResult,
            cancellationToken).ConfigureAwait(false);
        return reply is TrustListResultMessage result
            ? new TrustListResult(KnownTrustStatus(result.Status), result.Text, result.WindowsUser, result.UserFlags,
                TrustListEntry.Parse(result.Entries.Span))
            : new TrustListResult(TrustStatus.Failed, refusal, string.Empty, default, []);
    }

    /// <summary>Asks the host to trust an account for a Windows user, for this device or for the whole account.</summary>
    public Task<TrustChangeResult> AddTrustAsync(string accountKey, string windowsUser, TrustScope scope,
        string clientKey, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(accountKey);
        ArgumentNullException.ThrowIfNull(windowsUser);
        ArgumentNullException.ThrowIfNull(clientKey);
        return ChangeTrustAsync(new TrustAddMessage(accountKey, windowsUser, scope, clientKey), cancellationToken);
    }

    /// <summary>Asks the host to withdraw a trust; an empty client key withdraws it for the whole account.</summary>
    public Task<TrustChangeResult> RemoveTrustAsync(string accountKey, TrustScope scope, string clientKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(accountKey);
        ArgumentNullException.ThrowIfNull(clientKey);
        return ChangeTrustAsync(new TrustRemoveMessage(accountKey, scope, clientKey.Length == 0 ? null : clientKey),
            cancellationToken);
    }

    /// <summary>Adds a public key line to the keys the host's SSH server accepts for the signed-in user.</summary>
    public Task<SshKeysResult> AttachSshKeyAsync(string publicKeyLine, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(publicKeyLine);
        return RequestSshKeysAsync(new SshKeyAttachMessage(publicKeyLine), cancellationToken);
    }

    /// <summary>Removes a public key of a user from the keys the host's SSH server accepts.</summary>
    public Task<SshKeysResult> DetachSshKeyAsync(string user, string publicKeyLine, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(publicKeyLine);
        return RequestSshKeysAsync(new SshKeyDetachMessage(user, publicKeyLine), cancellationToken);
    }

    /// <summary>The keys the host's SSH server accepts, each with the computer it was attached from.</summary>
    public async Task<SshKeyListResult> RequestSshKeyListAsync(CancellationToken cancellationToken = default)
    {
        if ((_linkFeatures & LinkFeatures.SshKeys) == 0)
        {
            return new SshKeyListResult(SshKeysStatus.Failed, "the PC does not list SSH keys: its Galnevia is older", []);
        }

        await _sshKeysGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var answer = new TaskCompletionSource<SshKeyListResultMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            Volatile.Write(ref _sshKeyList, answer);
            if (Volatile.Read(in _ended) != 0 || !SendControl(new SshKeyListMessage(0)))
            {
                return new SshKeyListResult(SshKeysStatus.Failed, "the connection could not take the request", []);
            }

            var result = await answer.Task.WaitAsync(_options.LinkTimeout, cancellationToken).ConfigureAwait(false);
            return new SshKeyListResult(result.Status, result.Text, SshKeyListEntry.Parse(result.Entries.Span));
        }
        catch (TimeoutException)
        {
            return new SshKeyListResult(SshKeysStatus.Failed, $"no answer within {_options.LinkTimeout.TotalSeconds:0} s", []);
        }
        finally
        {
            Interlocked.CompareExchange(ref _sshKeyList, null, answer);
            _sshKeysGate.Release();
        }
    }

    /// <summary>Sends one key change and waits for the host's regenerated listing.</summary>
    private async Task<SshKeysResult> RequestSshKeysAsync(SessionMessage request, CancellationToken cancellationToken)
    {
        if ((_linkFeatures & LinkFeatures.SshKeys) == 0)
        {
            return new SshKeysResult(SshKeysStatus.Failed, string.Empty,
                "the PC does not manage SSH keys: its Galnevia is older", []) { HostTooOld = true };
        }

        await _sshKeysGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var answer = new TaskCompletionSource<SshKeysMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            Volatile.Write(ref _sshKeys, answer);
            if (Volatile.Read(in _ended) != 0 || !SendControl(request))
            {
                return new SshKeysResult(SshKeysStatus.Failed, string.Empty, "the connection could not take the request", []);
            }

            var result = await answer.Task.WaitAsync(_options.LinkTimeout, cancellationToken).ConfigureAwait(false);
            var keys = Encoding.UTF8.GetString(result.Keys.Span)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return new SshKeysResult(result.Status, result.User, result.Text, keys);
        }
        catch (TimeoutException)
        {
            return new SshKeysResult(SshKeysStatus.Failed, string.Empty,
                $"no answer within {_options.LinkTimeout.TotalSeconds:0} s", []);
        }
        finally
        {
            Interlocked.CompareExchange(ref _sshKeys, null, answer);
            _sshKeysGate.Release();
        }
    }
}
