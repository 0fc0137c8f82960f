/*
 * Runs self-checks of the program's saved Windows logins and reports each result through Expect,
 * which compares an actual value with the expected one under a readable message. The store check
 * writes real entries under a fresh, unique prefix and removes whatever is left in a finally
 * block. The settings checks build ClientSettings in memory, then save and reload them through
 * ClientSettingsStore in a temporary directory that is deleted afterwards. The interface checks
 * build forms with fake screens and catalogues. They drive those forms by picks, button presses
 * and submits, and record each event raised into a list so both the order and the content can be
 * compared.
 */
using Galnevia.Client.Core;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;

namespace Galnevia.Client.SelfCheck;

// The Windows logins used when connecting: their own store, which PC uses which, how the list
// grows and is picked and how the card shows the login - and the settings file keeps no password.
internal static class LoginChecks
{
    // The store of logins of the program is Windows's store of each logged in user, and a
    // login asked for is kept there and given back - and a login out of it is not.
    public static void TheStoreOfWindowsKeepsThem()
    {
        // The prefix carries a new GUID in "N" form (32 hex digits, no hyphens), so each run
        // writes under a name that no earlier run and none of the program's own logins share.
        IWindowsLoginStore store = new CredentialLoginStore($"Galnevia/SelfCheck/{Guid.NewGuid():N}/");
        try
        {
            // A fresh prefix has to list nothing; if anything were already there, every count that
            // follows would be off by it.
            Expect.Equal(0, store.List().Count, "a store of nothing lists nothing");
            // A null id asks for a new login. The user and the description have spaces around them
            // and non-ASCII text, so both trimming and Unicode round-tripping are exercised, while
            // the password is meant to come back untouched.
            WindowsLogin office = store.Save(null, "  OFFICE\\selfcheck ", "pässwörd Ω 1", " Проверка, одна строка ");
            Expect.True(WindowsLogin.IsId(office.Id), "a new login gets an id");
            // Expect.Single hands back the one element and fails on any other count, so this also
            // proves the save made exactly one entry.
            WindowsLogin listed = Expect.Single(store.List());
            Expect.Equal(office.Id, listed.Id, "the login is listed by its id");
            Expect.Equal("OFFICE\\selfcheck", listed.User, "with the user without the spaces around it");
            Expect.Equal("Проверка, одна строка", listed.Description, "and the description in Russian");
            // The saved time is compared with local now, allowing five minutes either way; a
            // default DateTimeOffset lies far outside that range, so an unset time cannot pass.
            Expect.True(Math.Abs((DateTimeOffset.Now - listed.Kept).TotalMinutes) < 5, "saved now");

            // Unlike the user, the password is not trimmed: it must equal exactly what was given.
            Expect.Equal("pässwörd Ω 1", store.PasswordOf(office.Id), "the password comes back as it was");
            // The UTF-8 form is compared byte for byte with a u8 literal, so each non-ASCII
            // character has to come back in its multi-byte encoding rather than as a single byte.
            byte[]? utf8 = store.PasswordUtf8Of(office.Id);
            Expect.True(utf8 is not null && utf8.AsSpan().SequenceEqual("pässwörd Ω 1"u8),
                "and in UTF-8, as the remote PC is sent it");
            // A brand-new id is well formed but was never saved, so a null here means "absent"
            // rather than "invalid id".
            Expect.True(store.PasswordUtf8Of(WindowsLogin.NewId()) is null, "a login that is not there has none");

            // a change of the user and the description that keeps the password
            store.Save(office.Id, "selfcheck", null, "Другое описание");
            // A null password in Save means "keep the one stored"; the next save passes a value
            // and so replaces it.
            Expect.Equal("pässwörd Ω 1", store.PasswordOf(office.Id), "a change without a password keeps the password");
            WindowsLogin described = Expect.Single(store.List());
            Expect.True(described is not null && described.User == "selfcheck" && described.Description == "Другое описание",
                "and changes the user and the description");

            // and one with it changes the password
            store.Save(office.Id, "selfcheck", "new one", string.Empty);
            Expect.Equal("new one", store.PasswordOf(office.Id), "a change with a password changes it");
            // An empty description is stored as empty, rather than being refused or swapped for
            // some default.
            Expect.Equal(string.Empty, Expect.Single(store.List()).Description, "a description can be empty");

            // A random id is used here so that it is certain to be missing from this store.
            string missing = WindowsLogin.NewId();
            bool changedMissing = false;
            // Changing a missing login without a password has nothing to keep, and so it must
            // throw WindowsLoginStoreException.
            try { store.Save(missing, "nobody", null, string.Empty); }
            catch (WindowsLoginStoreException) { changedMissing = true; }
            // The flag is the only evidence that the throw happened, because Save returning
            // normally would leave it false.
            Expect.True(changedMissing, "a login that is not there is not changed without a password");
            // The failed save must not leave a half-made entry behind: the count is still the
            // single login saved earlier.
            Expect.Equal(1, store.List().Count, "and not made either");

            Expect.True(store.Remove(office.Id), "a login is removed");
            Expect.Equal(0, store.List().Count, "and is not listed");
            Expect.Equal(null, store.PasswordOf(office.Id), "nor its password");
            // Remove reports whether it found the login, so a second removal returns false instead
            // of throwing.
            Expect.True(!store.Remove(office.Id), "a login removed is not removed again");

            // The program's own logins are not the others'
            Expect.True(!new CredentialLoginStore("Galnevia/WindowsLogin/").List().Any(kept => kept.Id == office.Id),
                "the logins of the program never had it");
        }
        finally
        {
            // whether a check failed or not: what is left in the store is removed - nothing
            // for the next check
            foreach (WindowsLogin left in store.List())
                store.Remove(left.Id);
        }
    }

    // The login a PC signs in with is its own file entry - beside the PC's choices, and the
    // choices can let go of themselves while the login stays.
    public static void TheLoginOfEachPc()
    {
        // Two random ids stand in for logins. ClientSettings keeps only ids, so no store is needed
        // for these checks.
        string office = WindowsLogin.NewId();
        string other = WindowsLogin.NewId();
        // A fresh ClientSettings starts with no PC entries.
        ClientSettings settings = new();

        // a login chosen for a PC that had none of its own makes the entry, empty - nothing
        // was read of it out of the file, and it connects with the settings
        Expect.True(settings.ChooseLogin("office", office), "a login is chosen for a PC");
        Expect.Equal(office, settings.LoginOf("office"), "the PC signs in with it");
        // Choosing a login alone makes an entry with no connection choices, so HasOwnChoices stays
        // false and ChoicesFor falls back to the settings' own choices.
        Expect.True(!settings.HasOwnChoices("office"), "its choices of the connection are still those of the settings");
        Expect.True(settings.ChoicesFor("office").SameAs(ConnectChoices.Of(settings)),
            "and it connects with them");
        // Ids are compared ignoring case, so the upper-case form names the same login and
        // ChooseLogin returns false because nothing changed.
        Expect.True(!settings.ChooseLogin("office", office.ToUpperInvariant()), "the same login again is no change");
        // This is a copy of the settings' choices with only Quality changed, so it differs from
        // the defaults and counts as choices of the PC's own.
        ConnectChoices wanted = ConnectChoices.Of(settings) with { Quality = Galnevia.Protocol.Session.QualityStrategy.Low };
        settings.KeepChoices("office", wanted);
        Expect.True(settings.HasOwnChoices("office") && settings.LoginOf("office") == office,
            "choices of its own keep the login");
        // ForgetChoices returns true when it dropped choices, and the login chosen earlier is
        // still there afterwards.
        Expect.True(settings.ForgetChoices("office"), "the settings are given back");
        Expect.True(!settings.HasOwnChoices("office") && settings.LoginOf("office") == office,
            "and the login stays");
        // With only a login in the entry there is nothing to drop, so ForgetChoices returns false
        // and the entry stays.
        Expect.True(!settings.ForgetChoices("office"), "a PC with only a login has no choices to give back");
        settings.ChooseLogin("office", null);   // nothing woven together: the entry goes
        // The check looks at the Pcs dictionary directly, so the entry has to be removed, not
        // merely report no login.
        Expect.True(!settings.Pcs.ContainsKey("office"), "a PC with no login and no choices leaves the file");

        // Which PCs use a login, and what leaving the store does to them
        settings.ChooseLogin("office", office);
        // Three shapes are set up: office has only a login, laptop has a login plus choices, and
        // game has a different login.
        settings.ChooseLogin("laptop", office);
        settings.KeepChoices("laptop", wanted);
        settings.ChooseLogin("game", other);
        // PcsWithLogin promises no order, so the result is sorted ordinally before it is compared.
        Expect.Same(new[] { "laptop", "office" }, settings.PcsWithLogin(office).Order(StringComparer.Ordinal),
            "the PCs that sign in with a login");
        // ForgetLogin returns how many PCs it cleared. Office and laptop both use the login, so it
        // returns 2, and game is untouched.
        Expect.Equal(2, settings.ForgetLogin(office), "a login out of the store leaves both");
        Expect.True(!settings.Pcs.ContainsKey("office"), "the PC that had only it leaves the file");
        // Laptop's entry survives because of its choices, and only its login is cleared to null.
        Expect.True(settings.HasOwnChoices("laptop") && settings.LoginOf("laptop") == null,
            "the PC with choices of its own keeps them");
        // ForgetPc returns true and drops the whole entry, so no login can be read for that PC
        // afterwards.
        Expect.True(settings.ForgetPc("game") && settings.LoginOf("game") == null,
            "a PC that leaves the list takes its login along");

        bool refused = false;
        // Text that is not in the form of an id makes ChooseLogin throw ArgumentException; the
        // flag records that the throw happened.
        try { settings.ChooseLogin("office", "not a login"); }
        catch (ArgumentException) { refused = true; }
        Expect.True(refused, "words that are not the id of a login are not chosen");

        // it is kept with the choices
        string directory = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-logins-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The store is pointed at a throwaway directory, and its Path property is the file it
            // writes there.
            ClientSettingsStore fileStore = new(directory);
            // After these calls, laptop has its own choices and a login while study has only a
            // login, so both shapes of entry are written to the file.
            settings.ChooseLogin("laptop", other);
            settings.ChooseLogin("study", office);
            Expect.True(fileStore.TrySave(settings), "the file is written");
            string text = File.ReadAllText(fileStore.Path);
            // The match is on exact JSON text, including a space after the colon, so a change in
            // the writer's formatting would fail this check.
            Expect.Contains(text, $"\"login\": \"{office}\"", "the login is in the file under the PC");
            // The search ignores case and covers the whole file, key names included, so no field
            // may even be named after a password.
            Expect.True(!text.Contains("password", StringComparison.OrdinalIgnoreCase), "and no password is");
            ClientSettings back = fileStore.Load();
            Expect.Equal(other, back.LoginOf("laptop"), "the login of a PC with choices of its own is read back");
            Expect.True(back.HasOwnChoices("laptop"), "with its choices");
            Expect.Equal(office, back.LoginOf("study"), "and of a PC with only a login");
            Expect.True(!back.HasOwnChoices("study"), "which has no choices of its own");

            // and a file whose login is not one of them is not read
            File.WriteAllText(fileStore.Path, "{ \"pcs\": { \"study\": { \"login\": \"../../etc\" }, " +
                "\"laptop\": { \"profile\": \"Game\", \"login\": 7 }, " +
                $"\"office\": {{ \"login\": \"{office}\" }} }} }}");
            // The hand-written file holds three entries. Study has a path-like string where an id
            // belongs, laptop has a number for its login beside a profile, and office has a valid
            // id.
            back = fileStore.Load();
            Expect.True(!back.Pcs.ContainsKey("study"), "a PC whose login is not the id of one, and that has nothing else, is not read");
            // A login of the wrong JSON type makes the whole laptop entry unreadable, so its
            // profile is lost along with it.
            Expect.True(!back.Pcs.ContainsKey("laptop"), "a PC whose login is a number is not read (its choices cannot be)");
            Expect.Equal(office, back.LoginOf("office"), "a login that is one is read");
        }
        finally
        {
            // Cleanup runs even after a failed expectation; an IOException from the delete is
            // swallowed, so it does not replace the check's own outcome.
            try { Directory.Delete(directory, recursive: true); }
            catch (IOException) { }
        }
    }

    // Windows has not taken the password of the PC's login: what stands by it tells as much,
    // how a new password or choosing the login again lets it go, and how the settings file
    // keeps it.
    public static void TheRefusalOfALogin()
    {
        string office = WindowsLogin.NewId();
        string other = WindowsLogin.NewId();
        // A fixed time with a non-zero offset is used, so At can be compared exactly, including
        // after it goes through the file and back.
        DateTimeOffset when = new(2026, 10, 23, 14, 2, 0, TimeSpan.FromHours(3));
        ClientSettings settings = new();

        // RefuseLogin returns false when the PC has no login chosen at all.
        Expect.True(!settings.RefuseLogin("office", office, when),
            "a PC that does not sign in with a login is not refused it");
        settings.ChooseLogin("office", office);
        // LoginToSignInWith is the login used when connecting: the chosen one, unless it stands
        // refused.
        Expect.Equal(office, settings.LoginToSignInWith("office"), "a PC signs in with its login");
        // A refusal naming a different login than the chosen one returns false and changes
        // nothing.
        Expect.True(!settings.RefuseLogin("office", other, when), "nor refused another login than its own");
        // The login id is matched ignoring case here as well, and RefuseLogin returns true once
        // the refusal is recorded.
        Expect.True(settings.RefuseLogin("office", office.ToUpperInvariant(), when),
            "Windows did not take the password of its login");
        Expect.Equal(null, settings.LoginToSignInWith("office"), "the PC does not sign in with it");
        Expect.Equal(office, settings.LoginOf("office"), "but the login stays chosen");
        Expect.Equal(when, settings.RefusalOf("office")?.At, "with when it was refused");

        // keeping choices of its own for the PC keeps what is kept of the login with them -
        // the settings are there to agree with Windows again
        ConnectChoices wanted = ConnectChoices.Of(settings) with
        {
            Quality = Galnevia.Protocol.Session.QualityStrategy.Low
        };
        settings.KeepChoices("office", wanted);
        Expect.Equal(when, settings.RefusalOf("office")?.At, "choices of its own keep the refusal");
        settings.ForgetChoices("office");
        Expect.Equal(when, settings.RefusalOf("office")?.At, "and so does As in the settings");
        // Choosing the same login again returns false, and because nothing changed, the refusal is
        // not reset.
        Expect.True(!settings.ChooseLogin("office", office), "the same login again is no change");
        Expect.Equal(when, settings.RefusalOf("office")?.At, "and the refusal stays");

        // and it is gone when the PC is told of the login again: a new password of it, no login,
        // or the same one again - all of them let Windows be asked again
        settings.ChooseLogin("laptop", office);
        settings.RefuseLogin("laptop", office, when);
        settings.ChooseLogin("game", other);
        settings.RefuseLogin("game", other, when);
        // ForgetRefusals clears only the refusals of the given login. Office and laptop make 2,
        // while game's refusal belongs to another login and so it stays.
        Expect.Equal(2, settings.ForgetRefusals(office), "a new password of the login takes the refusals of it away");
        Expect.Equal(office, settings.LoginToSignInWith("office"), "the PCs sign in with it again");
        Expect.Equal(null, settings.LoginToSignInWith("game"), "a refusal of another login stays");
        // Choosing a different login counts as a change and clears the refusal, so game signs in
        // with the new login at once.
        settings.ChooseLogin("game", office);
        Expect.True(settings.RefusalOf("game") is null && settings.LoginToSignInWith("game") == office,
            "another login chosen takes the refusal away");
        settings.RefuseLogin("game", office, when);
        // Clearing the login to null is what drops the refusal; choosing the same login straight
        // away, as done earlier, would have kept it.
        settings.ChooseLogin("game", null);
        settings.ChooseLogin("game", office);
        Expect.True(settings.RefusalOf("game") is null, "so does no login and the same one again");

        // The file keeps it in the PC's entry, and a refusal that is not the login's own
        // entry's - or has no time - while the entry stands is nothing
        string directory = Path.Combine(Path.GetTempPath(), "galnevia-selfcheck-refusals-" + Guid.NewGuid().ToString("N"));
        try
        {
            ClientSettingsStore fileStore = new(directory);
            settings.RefuseLogin("office", office, when);
            Expect.True(fileStore.TrySave(settings), "the file is written");
            // The refusal is written as a "refused" object inside the PC's entry.
            Expect.Contains(File.ReadAllText(fileStore.Path), "\"refused\"", "the refusal is in the file under the PC");
            ClientSettings back = fileStore.Load();
            Expect.Equal(when, back.RefusalOf("office")?.At, "and is read back");
            Expect.Equal(null, back.LoginToSignInWith("office"), "the PC still does not sign in with the login");

            // Office's refusal names the other login rather than its own, and laptop's refusal
            // names its own login but has no "at" time.
            File.WriteAllText(fileStore.Path, "{ \"pcs\": { \"office\": { \"login\": \"" + office + "\", " +
                "\"refused\": { \"login\": \"" + other + "\", \"at\": \"2026-10-23T14:02:00+03:00\" } }, " +
                "\"laptop\": { \"login\": \"" + office + "\", \"refused\": { \"login\": \"" + office + "\" } } } }");
            back = fileStore.Load();
            // A refusal whose login differs from the entry's login is ignored on reading, so the
            // PC signs in as usual.
            Expect.Equal(office, back.LoginToSignInWith("office"), "a refusal of another login than the PC's is not read");
            Expect.Equal(office, back.LoginToSignInWith("laptop"), "nor one without a time");
        }
        finally
        {
            try { Directory.Delete(directory, recursive: true); }
            catch (IOException) { }
        }

        // it is on the card: the waiting card says so by the login, with its own line and a
        // height that holds it
        WindowsLogin bySelf = new(office, "homeuser", "Мой основной логин дома", DateTimeOffset.Now);
        WindowsLogin forIt = new(other, @"OFFICE\admin", string.Empty, DateTimeOffset.Now);
        using DeviceListForm list = new("alice", new FakeScreens(FormChecks.TwoScreens), FormChecks.MadeUpCatalogues());
        // A single PC row gives the list a device for the sign-in card to belong to.
        list.SetDevices([new DeviceRow("office-id", "Office PC", true, null, false, null, null, false, null, null, "windows-x64")]);
        DeviceChecks.Realize(list);
        WindowsSignInCard card = list.SignInPart;
        // The card's height at a width of 400 before any refusal is the baseline for the height
        // check further down.
        int withoutLine = card.Card.HeightFor(400);
        // The arguments are the store's logins, the PC's login id and the time it was refused; a
        // non-null time is what makes the card show a refusal.
        list.SetLogins([bySelf, forIt], office, when);
        Expect.True(card.ShowsRefusal && card.ChangeShown, "the card shows the refusal, with the button that changes the login");
        // The hint must equal exactly what the static RefusalLine builds, so the card and that
        // helper cannot drift apart.
        Expect.Equal(WindowsSignInCard.RefusalLine(bySelf, when), card.Card.Hint, "the line under the login");
        Expect.Contains(card.Card.Hint, "Windows did not take the password of the login homeuser", "names the login");
        // The time appears as local HH:mm formatted with the invariant culture, and the check
        // builds the same text the same way.
        Expect.Contains(card.Card.Hint, when.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), "and when");
        Expect.True(card.Card.HeightFor(400) > withoutLine, "the card is taller by the line");

        // another login picked takes the line away at once; so does no login; and a refused
        // login the store has not got any more shows nothing at all
        card.Pick(new LoginListItem(LoginListAction.Login, forIt));
        Expect.True(!card.ShowsRefusal && card.Card.Hint.Length == 0, "another login picked takes the line away at once");
        // Each pick changes the card's state, so SetLogins restores the refusal before the next
        // case is tried.
        list.SetLogins([bySelf, forIt], office, when);
        card.Pick(new LoginListItem(LoginListAction.None, null));
        Expect.True(!card.ShowsRefusal, "and so does no login");
        // The refused login is missing from the list, so the card picks nothing and shows no line
        // at all.
        list.SetLogins([forIt], office, when);
        Expect.True(!card.ShowsRefusal && card.Picker.Login is null, "a refused login the store has not got any more shows nothing");
        // A null refusal time means no refusal, even though the same login is chosen.
        list.SetLogins([bySelf, forIt], office, null);
        Expect.True(!card.ShowsRefusal, "a login not refused has no line");

        // and the window that is waiting says it signs in to Windows on the PC, with the
        // login in the second line, and counts nothing down
        using ConnectingForm waiting = new("Office PC");
        // The countdown is started first so that the next call can be seen to replace it.
        waiting.ShowAsking(TimeSpan.FromSeconds(30));
        // ShowSigningIn takes the user name, which goes on the second line of the window.
        waiting.ShowSigningIn("homeuser");
        Expect.Contains(waiting.ShownText, "Signing in to Windows on Office PC...",
            "the window says it signs in to Windows on the PC");
        Expect.Contains(waiting.ShownText, "Login: homeuser", "with the login in the second line");
        // Signing in ends the countdown that ShowAsking started.
        Expect.True(!waiting.ShowsAsking, "and counts nothing down");
    }

    // The card and its list, the window of a login and the page that lists them answer to the
    // clicking and the keys they have.
    public static void TheCardTheListTheWindowAndThePage()
    {
        WindowsLogin office = new(WindowsLogin.NewId(), "homeuser", "Мой основной логин дома",
            DateTimeOffset.Now);
        WindowsLogin guest = new(WindowsLogin.NewId(), @"OFFICE\admin", string.Empty, DateTimeOffset.Now);
        // The store's order puts office first, while the PC below uses guest, so the card has to
        // find its login by id.
        IReadOnlyList<WindowsLogin> logins = [office, guest];

        using DeviceListForm list = new("alice", new FakeScreens(FormChecks.TwoScreens), FormChecks.MadeUpCatalogues());
        list.SetDevices([new DeviceRow("office-id", "Office PC", true, null, false, null, null, false, null, null, "windows-x64")]);
        DeviceChecks.Realize(list);
        WindowsSignInCard card = list.SignInPart;

        // The card shows the login the PC signs in with, whatever the order of the store, and
        // without the button tucked under it when there was no login to show
        list.SetLogins(logins, guest.Id.ToUpperInvariant(), null);   // the case does not matter
        // ReferenceEquals proves the card shows the very object from the list, found by id
        // regardless of case or position.
        Expect.True(ReferenceEquals(guest, card.Picker.Login), "the card shows the login the PC signs in with");
        Expect.True(card.ChangeShown, "with the button that changes it");
        Expect.Equal(string.Empty, card.Card.Hint, "and no line of explanation under it");
        // A fresh id that is not in the list stands for a login the store no longer holds.
        list.SetLogins(logins, WindowsLogin.NewId(), null);   // the login the PC had is gone from the store
        Expect.True(card.Picker.Login is null && !card.ChangeShown,
            "a login the store has not got any more is none");
        Expect.Equal(string.Empty, card.Card.Hint, "with no line of explanation either");

        // The window asks what it is told: a new login, the store with the next picked from
        // here, the change of this login - and choosing no login is asking for it
        string? chosen = "nothing yet";
        // Every request is appended in the order it was raised, so a single ordered comparison
        // checks all of them.
        List<string> asked = [];
        list.LoginChosen += (_, login) => chosen = login;
        list.NewLoginRequested += (_, _) => asked.Add("new");
        list.ManageLoginsRequested += (_, _) => asked.Add("manage");
        list.ChangeLoginRequested += (_, login) => asked.Add("change " + login.User);

        LoginList dropdown = new(logins, office.Id);
        // The items are none, office, guest, new and manage; Current is 1 because office was
        // chosen.
        Expect.Equal(5, dropdown.Items.Count, "the list: no login, the two logins, a new login and the store");
        Expect.Equal(1, dropdown.Current, "the arrows start on the login chosen");
        LoginListItem? picked = null;
        dropdown.Picked += (_, item) => picked = item;
        // Moving one down from index 1 lands on index 2, which is guest.
        dropdown.MoveBy(+1);    // the next login
        dropdown.PickCurrent();
        Expect.True(picked is { Action: LoginListAction.Login } next && ReferenceEquals(next.Login, guest),
            "the arrow down and Enter pick the next login");
        // Moving ten up from index 2 is clamped to 0, the "no login" item, instead of wrapping
        // around.
        dropdown.MoveBy(-10);   // stops at the top
        dropdown.PickCurrent();
        Expect.True(picked is { Action: LoginListAction.None }, "the arrows stop at the top: no login");
        // Moving ten down from 0 is clamped to 4, the last item, which is the store.
        dropdown.MoveBy(+10);   // and at the bottom - the store
        dropdown.PickCurrent();
        Expect.True(picked is { Action: LoginListAction.Manage }, "and at the bottom: the store");
        Expect.True(dropdown.HeightNeeded > new LoginList([], null).HeightNeeded,
            "two logins make the list taller than none");
        // Even an empty store lists the three fixed items, so the user can always add a login or
        // open the store.
        Expect.Equal(3, new LoginList([], null).Items.Count, "an empty store still offers no login, a new login and the store");

        // Picking a login is choosing it
        card.Pick(new LoginListItem(LoginListAction.Login, office));
        Expect.Equal(office.Id, chosen, "a login picked is the one the PC signs in with");
        Expect.True(ReferenceEquals(office, card.Picker.Login) && card.ChangeShown, "and the card shows it at once");

        card.Pick(new LoginListItem(LoginListAction.None, null));
        Expect.Equal(null, chosen, "no login picked is none");

        // and the window asks - a new login, the store, the change of the login on the card
        card.Pick(new LoginListItem(LoginListAction.New, null));
        card.Pick(new LoginListItem(LoginListAction.Manage, null));
        // Picking guest raises LoginChosen, not a request; it is there so the card shows guest
        // when the change button is pressed.
        card.Pick(new LoginListItem(LoginListAction.Login, guest));
        // FindButton locates the button by its exact text, so a change in the wording fails this
        // check.
        FindButton(card.Card, "Change the login").Press();
        Expect.Same(new[] { "new", "manage", $"change {guest.User}" }, asked,
            "a new login, the store and the change are asked for");

        // The form reads what is typed - the window stays while the store refuses, and the
        // password is not read when a login is only changed
        (string User, string? Password, string Description)? saved = null;
        // The save callback captures this variable, so setting it to null before the second submit
        // makes that save succeed; a non-null value is the store's error text.
        string? refusal = "Windows said no.";
        // The form takes a save callback that returns an error text or null, plus the login being
        // changed, or null for a new one.
        using (WindowsLoginForm form = new((string user, string password, string description) =>
        {
            saved = (user, password, description);
            return refusal;
        }, null))
        {
            DeviceChecks.Realize(form);
            // A user made only of spaces is refused before the callback runs, which is why saved
            // is still null.
            form.Fill("   ", "secret", string.Empty);
            form.Submit();
            Expect.Contains(form.ErrorText, "user", "a login without a user is refused");
            Expect.True(saved is null, "and nothing is kept");

            // With no login being changed, an empty password is refused.
            form.Fill("tester", string.Empty, string.Empty);
            form.Submit();
            Expect.Contains(form.ErrorText, "password", "a new login without a password is refused");

            form.Fill("  OFFICE\\admin ", "secret", "  Офис  ");
            form.Submit();
            Expect.True(saved is { User: "OFFICE\\admin", Password: "secret", Description: "Офис" },
                "the user and the description go without the spaces around them");
            // A non-null return from the callback is shown as it is, and the window is kept open
            // so the user can correct it.
            Expect.Equal("Windows said no.", form.ErrorText, "what the store says is shown");
            Expect.True(form.DialogResult != System.Windows.Forms.DialogResult.OK, "and the window stays");

            refusal = null;
            // The fields are kept from the earlier fill, so this submit sends the same values and
            // now succeeds.
            form.Submit();
            Expect.True(form.DialogResult == System.Windows.Forms.DialogResult.OK, "a login kept closes the window");
        }

        using (WindowsLoginForm change = new((string user, string password, string description) =>
        {
            saved = (user, password, description);
            return null;
        }, guest))
        {
            DeviceChecks.Realize(change);
            // Nothing is typed: the form starts from guest's user and description and sends a null
            // password, which means "keep it".
            change.Submit();
            Expect.True(saved is { User: "OFFICE\\admin", Password: null, Description: "" },
                "a change with the box of the password empty keeps the password");
        }

        // ...and the page of the settings that shows the store and asks for it to change
        List<LoginShown> shown =
        [
            new LoginShown(office, ["DESKTOP-EXAMPLE", "Office PC"]),
            new LoginShown(guest, Array.Empty<string>())
        ];
        using SettingsView page = new(new ClientSettings(), new SettingsContext(
            "alice", "0.1.1-dev.1", new FakeCatalogues(), new FakeScreens(FormChecks.TwoScreens), () => shown),
            SettingsPage.Logins);
        // The rows are drawn from the provider's list in its order, so the row indexes match the
        // order of the shown list.
        DeviceChecks.Realize(page);
        Expect.Equal(2, page.LoginRows.Count, "the page has a row for each login");
        // The PC names are joined with a comma and a space after "For".
        Expect.Contains(page.LoginRows[0].UsedLine, "For DESKTOP-EXAMPLE, Office PC",
            "a row names the PCs that sign in with it");
        Expect.Contains(page.LoginRows[1].UsedLine, "No PC uses it",
            "and says when none does");

        List<string> requests = [];
        page.ChangeLoginRequested += (_, login) => requests.Add($"change {login.User}");
        page.RemoveLoginRequested += (_, login) => requests.Add($"remove {login.User}");
        page.AddLoginRequested += (_, _) => requests.Add("add");
        // Each button raises an event with its row's login, so the recorded names show which row
        // it belonged to.
        page.LoginRows[0].ChangeButton.Press();
        page.LoginRows[1].RemoveButton.Press();
        FindButton(page, "Add a login").Press();
        Expect.Same(new[] { $"change {office.User}", $"remove {guest.User}", "add" }, requests,
            "the buttons of the page ask for what they say");

        // and ShowLogins draws what the store holds then - the row of a login removed goes,
        // and an empty store says how to add one
        shown.RemoveAt(0);
        // ShowLogins calls the provider again, and the provider returns the same list object, so
        // the edits just made show up.
        page.ShowLogins();
        Expect.Equal(1, page.LoginRows.Count, "the page shows the store anew");
        shown.Clear();
        page.ShowLogins();
        Expect.Equal(0, page.LoginRows.Count, "an empty store has no rows");
        // With no rows, the page shows its text on how to add a login instead.
        Expect.True(page.SaysNoLogins, "and says how to add one");
    }

    // The button with the text somewhere under the control
    private static ThemedButton FindButton(System.Windows.Forms.Control root, string text)
    {
        // Every descendant of the control is searched and the first ThemedButton whose text
        // matches exactly is returned; if there is none, a SelfCheckException naming the text is
        // thrown.
        return FormChecks.Descendants(root).OfType<ThemedButton>().FirstOrDefault(button => button.Text == text)
            ?? throw new SelfCheckException($"there is no button {text}");
    }
}
