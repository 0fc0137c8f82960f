/*
 * The steps of the vault walked through the shell: what one account keeps goes to its vault and
 * comes from it, another account signing in on the same PC neither sees nor is sent the first
 * one's items and the first finds them again, a PC that had logins of its own before the vault
 * keeps them beside the account's, and settings that cannot be read delete nothing of the
 * account's. Each harness syncs only when asked, so every step says when the vault was reached.
 */
using Galnevia.Client.Settings;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.SelfCheck;

internal static partial class ThisPcChecks
{
    /// <summary>A vault that syncs soon after a change and never on a timer.</summary>
    private static VaultOptions VaultOnRequest() => new() { Delay = TimeSpan.FromMilliseconds(50), Every = TimeSpan.Zero };

    /// <summary>The request that keeps an item in the vault.</summary>
    private static string VaultPut(string itemId) => "PUT " + RestRoutes.VaultItem(itemId);

    /// <summary>
    /// One account on this PC: a login kept here goes to its vault, and a login another PC of it
    /// kept comes here. Gives the login, its password and the items this PC stored in the vault.
    /// </summary>
    private static (WindowsLogin Login, string Password, List<string> StorageAttempts) VaultOfOneAccount(string folder)
    {
        const string password = "pw-of-the-first-account";
        using Harness h = Harness.Start(folder, withServices: false, vault: VaultOnRequest());
        h.SignIn();
        Expect.Equal(null, h.Shell.SaveLogin(null, "OFFICE\\tester", password, "Тестовая учётка", out WindowsLogin? kept),
            "a login is kept on this PC");
        WindowsLogin login = kept ?? throw new SelfCheckException("the login kept has no record");
        Await(h.Shell.SyncVaultAsync());
        Expect.True(h.Server.Requests.Contains(VaultPut(VaultIds.Login(login.Id))), "a login kept here goes to the vault of the account");

        h.Server.VaultSet("subject-1", VaultIds.Login(WindowsLogin.NewId()), "windows-login",
            new VaultWindowsLogin("LAB\\root", "pw-lab", "lab", DateTimeOffset.UtcNow));
        Await(h.Shell.SyncVaultAsync());
        Expect.True(h.Logins.List().Any(item => item.User == "LAB\\root"), "a login another PC of the account kept comes here");

        List<string> stored = [.. h.Server.Requests.Where(request => request.StartsWith("PUT " + RestRoutes.Vault, StringComparison.Ordinal))];
        return (login, password, stored);
    }

    /// <summary>
    /// Another account signs in on the same PC: it neither sees the first account's login nor is
    /// sent it, and the first account finds its login again, with its password.
    /// </summary>
    private static void VaultAnotherAccountSignsIn(string folder, WindowsLogin login, string userPassword, List<string> storageAttempts)
    {
        using Harness h = Harness.Start(folder, withServices: false, vault: VaultOnRequest());
        // The same PC: the login the first account kept is still in its store.
        h.Logins.Put(login, userPassword);
        h.Identity.Subject = "subject-2";
        h.SignIn();
        Await(h.Shell.SyncVaultAsync());
        Expect.True(h.Logins.List().All(item => item.Id != login.Id), "another account does not see the login of the first");
        Expect.True(!h.Server.Requests.Intersect(storageAttempts).Any(),
            "and nothing the first account kept is sent to the vault of the other");

        Await(h.Shell.SignOutAsync());
        h.Identity.Subject = "subject-1";
        h.SignIn();
        Await(h.Shell.SyncVaultAsync());
        Expect.Equal(userPassword, h.Logins.PasswordOf(login.Id), "the first account finds its login again, with its password");
    }

    /// <summary>A PC that had a login of its own before the vault keeps it, sends it, and takes the account's beside it.</summary>
    private static void VaultItemsOfAPcThatHadItsOwn()
    {
        using Harness h = Harness.Start(withServices: false, vault: VaultOnRequest());
        WindowsLogin own = h.Logins.Save(null, "HOME\\me", "pw-home", "home");
        h.Server.VaultSet("subject-1", VaultIds.Login(WindowsLogin.NewId()), "windows-login",
            new VaultWindowsLogin("LAB\\root", "pw-lab", "lab", DateTimeOffset.UtcNow));
        h.SignIn();
        Await(h.Shell.SyncVaultAsync());
        Expect.True(h.Server.Requests.Contains(VaultPut(VaultIds.Login(own.Id))), "the login the PC had goes to the vault");
        Expect.True(h.Logins.List().Any(item => item.User == "LAB\\root") && h.Logins.PasswordOf(own.Id) == "pw-home",
            "and the PC keeps its own beside the one of the account");
    }

    /// <summary>Settings this PC cannot read delete nothing of the account's vault.</summary>
    private static void VaultSettingsThatCannotBeRead()
    {
        string directory = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            File.WriteAllText(Path.Combine(directory, "client.json"), "{ this is not what Galnevia wrote");
            using Harness h = Harness.Start(directory, withServices: false, vault: VaultOnRequest());
            h.Server.VaultSet("subject-1", VaultIds.Login(WindowsLogin.NewId()), "windows-login",
                new VaultWindowsLogin("LAB\\root", "pw-lab", "lab", DateTimeOffset.UtcNow));
            h.SignIn();
            Await(h.Shell.SyncVaultAsync());
            Expect.True(!h.Server.Requests.Any(request => request.StartsWith("DELETE " + RestRoutes.Vault, StringComparison.Ordinal)),
                "settings that cannot be read delete nothing of the account's");
        }
        finally
        {
            TryDelete(directory);
        }
    }
}
