/*
 * Keeps Windows logins for tests in a dictionary whose ids ignore case, and writes nothing to
 * disk. Put seeds logins directly, while Save follows the client store's rules: Refusal makes it
 * throw, an unknown id with no password is not found, and a missing password keeps the one already
 * kept. Unreadable empties List and makes ListOrThrow throw.
 */
using Galnevia.Client.Settings;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// A store of the logins which keeps them in a dictionary, gives them back sorted, and writes nothing anywhere.
/// </summary>
internal sealed partial class MemoryLoginStore : IWindowsLoginStore
{
    /// <summary>
    /// The logins kept, by identifier.
    /// </summary>
    private readonly Dictionary<string, (WindowsLogin Login, string Password)> _logins =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When set, the store cannot be read: List gives nothing and ListOrThrow throws.
    /// </summary>
    public bool Unreadable { get; set; }

    /// <summary>
    /// When set, every save is refused with this text.
    /// </summary>
    public string? Refusal { get; set; }

    /// <summary>
    /// Keeps a login and its password for a test.
    /// </summary>
    public void Put(WindowsLogin login, string password) => _logins[login.Id] = (login, password);

    /// <summary>
    /// Gives back the logins, or none when the store of the tests is "unreadable", sorted by user and then by description.
    /// </summary>
    public IReadOnlyList<WindowsLogin> List() => Unreadable ? [] : (from kept in _logins.Values select kept.Login)
        .OrderBy(login => login.User, StringComparer.OrdinalIgnoreCase)
        .ThenBy(login => login.Description, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Gives back the logins, like <see cref="List" />, and tells apart a store which cannot be read from one where there are none.
    /// </summary>
    public IReadOnlyList<WindowsLogin> ListOrThrow() => Unreadable
        ? throw new WindowsLoginStoreException("The store of the logins cannot be read.")
        : List();

    /// <summary>
    /// Makes a login for a test, like the store the client has, refusing it when the store was chosen that it refuses, and giving back the login which would be kept.
    /// </summary>
    public WindowsLogin Save(string? id, string user, string? password, string description)
    {
        // A set refusal wins over every other rule, and nothing is changed.
        string? refusal = Refusal;
        if (refusal is not null)
        {
            throw new WindowsLoginStoreException(refusal);
        }
        // A new login needs a password, as in the client's store.
        if (id is null && password is null)
        {
            throw new ArgumentException("A new login needs a password.", nameof(password));
        }
        // Editing an id that is not kept is allowed only when a password comes with it.
        if (id is not null && !_logins.ContainsKey(id) && password is null)
        {
            throw new WindowsLoginStoreException("Element not found.");
        }
        // A null id always makes a new login. An id that is given either replaces that login or
        // adds one under it.
        id ??= WindowsLogin.NewId();
        // User and description are kept trimmed, and the time of saving is stamped on every save.
        // For example, Save("a", " bob ", null, "home ") on a kept "a" stores user "bob",
        // description "home", and the password "a" already had.
        WindowsLogin login = new(id, user.Trim(), description.Trim(), DateTimeOffset.Now);
        _logins[id] = (login, password ?? _logins[id].Password);
        return login;
    }

    /// <summary>
    /// Removes a login, like the store the client has, and says whether there was one to remove.
    /// </summary>
    public bool Remove(string id) => _logins.Remove(id);

    /// <summary>
    /// Takes login's password, the way the store lets a test's code read it without the login list saying that it knows it.
    /// </summary>
    public string? PasswordOf(string id) => _logins.TryGetValue(id, out (WindowsLogin Login, string Password) kept)
        ? kept.Password : null;
}
