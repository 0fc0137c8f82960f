/*
 * The vault's store on this computer, over what the client keeps anyway: the SSH keys of the key
 * bank (their entries in the settings, their files in the key folder), the saved Windows logins
 * and each PC's links (its login, refusal, SSH bindings and pending detaches). Items are named by
 * kind: "ssh-" plus the key's kid, "login-" plus the login's id, "pc-" plus the PC's id. A binding
 * names its key by kid here and by public key in the vault, so both directions translate through
 * the bank. Settings are read and changed on the settings' own thread when one is given, and saved
 * after every change. After Close nothing is read or changed any more.
 */
using System.Text;
using System.Text.Json;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Core.Vault;
using Galnevia.Client.Settings;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Shell;

/// <summary>The vault's items as this computer keeps them.</summary>
internal sealed class FileVaultLocal : IVaultLocal
{
    private const string SshPrefix = "ssh-";
    private const string LoginPrefix = "login-";
    private const string PcPrefix = "pc-";

    private readonly ClientSettings _settings;
    private readonly Func<IWindowsLoginStore> _logins;
    private readonly string _keyFolder;
    private readonly Action _saveSettings;
    private readonly bool _deleteKeys;
    private readonly SynchronizationContext? _settingsContext;
    private volatile bool _closed;

    /// <param name="settings">The settings holding the key entries and the PCs.</param>
    /// <param name="logins">The store of the saved Windows logins, asked for on every use.</param>
    /// <param name="keyFolder">The folder the key files live in.</param>
    /// <param name="saveSettings">Saves the settings after a change.</param>
    /// <param name="settingsContext">The thread the settings belong to, or null to use them on any.</param>
    /// <param name="deleteKeys">Whether a key the vault takes away takes its files with it, and
    /// whether this computer's deletions of keys go to the vault.</param>
    public FileVaultLocal(ClientSettings settings, Func<IWindowsLoginStore> logins, string keyFolder,
        Action saveSettings, SynchronizationContext? settingsContext = null, bool deleteKeys = true)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(logins);
        ArgumentException.ThrowIfNullOrEmpty(keyFolder);
        ArgumentNullException.ThrowIfNull(saveSettings);
        _settings = settings;
        _logins = logins;
        _keyFolder = keyFolder;
        _saveSettings = saveSettings;
        _settingsContext = settingsContext;
        _deleteKeys = deleteKeys;
    }

    /// <inheritdoc />
    public IReadOnlyList<VaultLocalItem> ReadAll()
    {
        if (_closed)
        {
            return [];
        }

        var items = new List<VaultLocalItem>();
        OnSettings(() =>
        {
            var bank = _settings.SshBank(_keyFolder);
            foreach (var key in bank.Keys)
            {
                // A key whose private file is gone is still listed, with an empty private half,
                // so the vault's copy can give the file back.
                var secret = File.Exists(key.PrivateKeyPath) ? File.ReadAllText(key.PrivateKeyPath) : string.Empty;
                items.Add(Item(SshPrefix + key.Id, "ssh-key", new VaultSshKey(key.Name, key.Created, key.PublicKey, secret)));
            }

            foreach (var (id, pc) in _settings.Pcs)
            {
                if (pc.Login is null && pc.Refused is null && !pc.HasSshRecords)
                {
                    continue;
                }

                var refusal = pc.Refused is { Login: { } refused } ? new VaultRefusal(refused, pc.Refused.At) : null;
                var bindings = (pc.Ssh ?? [])
                    .Select(binding => (Key: bank.Find(binding.Key)?.PublicKey, binding.User))
                    .Where(binding => binding.Key is not null)
                    .Select(binding => new VaultSshBinding(binding.Key!, binding.User))
                    .ToList();
                var detaches = (pc.SshDetach ?? []).Select(detach => new VaultSshDetach(detach.User, detach.PublicKey)).ToList();
                items.Add(Item(PcPrefix + id, "pc-links", new VaultPcLinks(pc.Login ?? string.Empty, refusal, bindings, detaches)));
            }
        });

        var logins = _logins();
        foreach (var login in logins.List())
        {
            if (logins.PasswordOf(login.Id) is { } password)
            {
                items.Add(Item(LoginPrefix + login.Id, "windows-login",
                    new VaultWindowsLogin(login.User, password, login.Description, login.Kept)));
            }
        }

        return items;
    }

    /// <inheritdoc />
    public void Apply(VaultItem live)
    {
        ArgumentNullException.ThrowIfNull(live);
        ObjectDisposedException.ThrowIf(_closed, this);
        if (live.Deleted)
        {
            Remove(live.Id, live.Kind);
            return;
        }

        if (live.Data is not { } data)
        {
            return;
        }

        switch (live.Kind)
        {
            case "ssh-key" when Suffix(live.Id, SshPrefix) is { } kid && SshKeyBank.IsId(kid)
                                && data.Deserialize<VaultSshKey>(RestJson.Options) is { } key:
                ApplyKey(kid.ToLowerInvariant(), key);
                break;
            case "windows-login" when Suffix(live.Id, LoginPrefix) is { } loginId && WindowsLogin.IsId(loginId)
                                      && data.Deserialize<VaultWindowsLogin>(RestJson.Options) is { } login:
                _logins().Save(loginId, login.User, login.Password, login.Description);
                break;
            case "pc-links" when Suffix(live.Id, PcPrefix) is { Length: > 0 } pcId
                                 && data.Deserialize<VaultPcLinks>(RestJson.Options) is { } links:
                ApplyLinks(pcId, links);
                break;
        }
    }

    /// <inheritdoc />
    public void Remove(string id, string kind)
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        switch (kind)
        {
            case "ssh-key" when Suffix(id, SshPrefix) is { } kid && SshKeyBank.IsId(kid):
                OnSettings(() =>
                {
                    if (_deleteKeys)
                    {
                        _settings.DeleteSshKey(kid, _keyFolder);
                    }
                    else
                    {
                        _settings.SshKeys.RemoveAll(entry => string.Equals(entry.Id, kid, StringComparison.OrdinalIgnoreCase));
                    }

                    _saveSettings();
                });
                break;
            case "windows-login" when Suffix(id, LoginPrefix) is { } loginId && WindowsLogin.IsId(loginId):
                _logins().Remove(loginId);
                break;
            case "pc-links" when Suffix(id, PcPrefix) is { Length: > 0 } pcId:
                OnSettings(() =>
                {
                    if (_settings.Pcs.TryGetValue(pcId, out var pc))
                    {
                        pc.Login = null;
                        pc.Refused = null;
                        pc.Ssh = null;
                        pc.SshDetach = null;
                        if (pc.IsEmpty)
                        {
                            _settings.Pcs.Remove(pcId);
                        }

                        _saveSettings();
                    }
                });
                break;
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        foreach (var item in ReadAll())
        {
            Remove(item.Id, item.Kind);
        }
    }

    /// <inheritdoc />
    public void MigrateOnto(IReadOnlyList<VaultItem> remote)
    {
        ArgumentNullException.ThrowIfNull(remote);
        // What this computer holds and the server does not stays, and goes up with the next push.
        foreach (var item in remote.Where(item => !item.Deleted))
        {
            Apply(item);
        }
    }

    /// <inheritdoc />
    public bool CanDelete(string kind) => kind != "ssh-key" || _deleteKeys;

    /// <summary>Stops reading and changing: the sign-in this store served is over.</summary>
    public void Close() => _closed = true;

    /// <summary>Writes a key's files, the private half only when the vault holds one, and keeps its entry.</summary>
    private void ApplyKey(string kid, VaultSshKey key)
    {
        OnSettings(() =>
        {
            var bank = _settings.SshBank(_keyFolder);
            var path = bank.PrivateKeyPath(kid);
            SshKeyBank.CreateFolder(_keyFolder);
            if (key.PrivateKey.Length > 0)
            {
                Galnevia.Crypto.AtomicFile.Write(path, Encoding.UTF8.GetBytes(key.PrivateKey), overwrite: true, ownerOnly: true);
            }

            Galnevia.Crypto.AtomicFile.Write(path + ".pub", Encoding.UTF8.GetBytes(key.PublicKey + "\n"), overwrite: true);
            var entry = _settings.SshKeys.FirstOrDefault(known => string.Equals(known.Id, kid, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                entry = new SshKeyEntry { Id = kid };
                _settings.SshKeys.Add(entry);
            }

            entry.Name = key.Name;
            entry.Created = key.Created;
            entry.PublicKey = key.PublicKey;
            _saveSettings();
        });
    }

    /// <summary>Sets a PC's links; a binding whose key this computer does not have is left out.</summary>
    private void ApplyLinks(string pcId, VaultPcLinks links)
    {
        OnSettings(() =>
        {
            var keys = _settings.SshKeys;
            if (!_settings.Pcs.TryGetValue(pcId, out var pc))
            {
                pc = new PcChoices();
                _settings.Pcs[pcId] = pc;
            }

            pc.Login = string.IsNullOrEmpty(links.Login) ? null : links.Login;
            pc.Refused = links.Refused is { } refusal ? new LoginRefusal { Login = refusal.Login, At = refusal.At } : null;
            pc.Ssh = [.. (links.Ssh ?? [])
                .Select(binding => (Entry: keys.FirstOrDefault(entry => entry.PublicKey == binding.Key), binding.User))
                .Where(binding => binding.Entry is not null)
                .Select(binding => new SshBinding { Key = binding.Entry!.Id, User = binding.User })];
            pc.SshDetach = [.. (links.SshDetach ?? []).Select(detach => new SshPendingDetach { User = detach.User, PublicKey = detach.PublicKey })];
            if (pc.IsEmpty)
            {
                _settings.Pcs.Remove(pcId);
            }

            _saveSettings();
        });
    }

    /// <summary>Runs on the settings' thread when one is given and this is not it.</summary>
    private void OnSettings(Action action)
    {
        if (_settingsContext is null || SynchronizationContext.Current == _settingsContext)
        {
            action();
            return;
        }

        Exception? failure = null;
        _settingsContext.Send(_ =>
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                failure = error;
            }
        }, null);
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
        }
    }

    private static string? Suffix(string id, string prefix)
        => id.StartsWith(prefix, StringComparison.Ordinal) ? id[prefix.Length..] : null;

    private static VaultLocalItem Item<T>(string id, string kind, T body)
        => new(id, kind, JsonSerializer.SerializeToElement(body, RestJson.Options));
}
