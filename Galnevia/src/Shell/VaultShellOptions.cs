/*
 * What a VaultShell is built with: where the state and the keys are, the settings and their
 * store, the login store, and how often and how soon it runs. Anything left unset keeps the
 * default shown, the timings being those of the vault attachment.
 */
using Galnevia.Client.Core.Vault;
using Galnevia.Client.Settings;

namespace Galnevia.Client.Shell;

/// <summary>The things a <see cref="VaultShell"/> is built with.</summary>
internal sealed class VaultShellOptions
{
    /// <summary>The state folder: the vault's cache and, without <see cref="Logins"/>, the logins file.</summary>
    public required string StateDirectory { get; init; }

    /// <summary>The settings holding the key entries and the PCs.</summary>
    public required ClientSettings Settings { get; init; }

    /// <summary>Where <see cref="Settings"/> is saved after the vault changed it.</summary>
    public required ClientSettingsStore Store { get; init; }

    /// <summary>The saved Windows logins; a protected file in the state folder when null.</summary>
    public IWindowsLoginStore? Logins { get; init; }

    /// <summary>The folder of the key files; the key bank's default when null.</summary>
    public string? KeyFolder { get; init; }

    /// <summary>Whether a key the vault takes away takes its files with it.</summary>
    public bool DeletesKeys { get; init; } = true;

    /// <summary>The thread the settings belong to, or null to use them on any.</summary>
    public SynchronizationContext? SettingsContext { get; init; }

    /// <summary>The vault's server side; the account's API when null.</summary>
    public IVaultApi? Api { get; init; }

    /// <summary>How often a run comes by itself; zero or less for never.</summary>
    public TimeSpan Every { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>How long after the last edit the push comes.</summary>
    public TimeSpan Delay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How long sign-out waits for the last run.</summary>
    public TimeSpan SignOutLimit { get; init; } = TimeSpan.FromSeconds(4);

    /// <summary>The clock the timers run on.</summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>Where the vault's lines go, or nowhere.</summary>
    public Action<string>? Log { get; init; }
}
