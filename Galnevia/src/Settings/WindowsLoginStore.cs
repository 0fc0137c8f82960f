/*
 * Defines the operations a store of saved Windows logins offers and the exception for stores it
 * cannot read or write. List and ListOrThrow return the same sorted logins and differ only in how
 * an unreadable store is reported. Save either adds a login or replaces one by id, and may keep
 * the existing password. PasswordUtf8Of is a default member built on PasswordOf, so an
 * implementation supplies only the string lookup.
 */
using System.Text;

namespace Galnevia.Client.Settings;

/// <summary>
/// The logins of Windows of a user of the client, so a remote pairing signs
/// in its host of Windows without asking again.
/// </summary>
internal interface IWindowsLoginStore
{
    /// <summary>The logins of Windows, by account and then by description;
    /// the empty list whenever the rest cannot be read.</summary>
    IReadOnlyList<WindowsLogin> List();

    /// <summary>The same logins as <see cref="List"/>, in the same order,
    /// but at a rest it cannot read — unreadable, enciphered by another
    /// machine, of a content not tracked whole or bigger than a rest
    /// admissible — a <see cref="WindowsLoginStoreException"/> is raised.
    /// </summary>
    IReadOnlyList<WindowsLogin> ListOrThrow();

    /// <summary>The login recorded, under a new identifier when
    /// <paramref name="id"/> is <see langword="null"/>, or replacing the login
    /// of <paramref name="id"/>, with the moment of now.
    /// </summary>
    /// <param name="id">The identifier of the login to replace, or
    /// <see langword="null"/> to add a new one.</param>
    /// <param name="user">The account of Windows.</param>
    /// <param name="password">The password, or <see langword="null"/> to keep
    /// the one of the login already recorded with that identifier.</param>
    /// <param name="description">A name to differentiate two accounts that
    /// resemble one another; the empty text for none.</param>
    WindowsLogin Save(string? id, string user, string? password, string description);

    /// <summary>Forgets the login of that identifier; whether there was one.
    /// </summary>
    bool Remove(string id);

    /// <summary>The password recorded with the login of that identifier, or
    /// <see langword="null"/> when there is none.</summary>
    string? PasswordOf(string id);

    /// <summary>The password recorded with the login of that identifier, as
    /// UTF-8 bytes the caller can destroy after use, or
    /// <see langword="null"/> when there is none.</summary>
    byte[]? PasswordUtf8Of(string id)
    {
        // The bytes are a fresh array from the encoder on each call, so the caller can zero it.
        // The intermediate string from PasswordOf is not wiped here.
        return PasswordOf(id) is not { } secret ? null : Encoding.UTF8.GetBytes(secret);
    }
}

/// <summary>A file of the logins whose content cannot be read whole, or
/// logins that cannot be sealed or written.</summary>
internal sealed class WindowsLoginStoreException : Exception
{
    /// <inheritdoc cref="Exception.Exception()" />
    public WindowsLoginStoreException()
    {
    }

    /// <inheritdoc cref="Exception.Exception(string)" />
    public WindowsLoginStoreException(string message)
        : base(message)
    {
    }

    /// <inheritdoc cref="Exception.Exception(string, Exception)" />
    public WindowsLoginStoreException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
