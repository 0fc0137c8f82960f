/*
 * Turns SSH keys and their attachments into the text the key window shows. The records carry a
 * key, the computers and accounts it is attached to, and one detach request. ShortPrint trims the
 * fingerprint and is the base for both Print and Attached, which add the algorithm or the account
 * and a note when the key's file is gone. Created writes the local day and month, AttachedTo joins
 * the attachment lines, and NotDetached puts the computer's name before a detach refusal.
 */
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>
/// One computer a key is attached to.
/// </summary>
internal sealed record SshKeyUse(string DeviceId, string Pc, string Account, bool Busy = false)
{
    /// <summary>
    /// The account a computer is signed in for beside its name.
    /// </summary>
    public string Line => Pc + " · " + Account;
}

/// <summary>
/// A key on the list, and the computers it is attached to.
/// </summary>
internal sealed record SshKeyShown(SshKey Key, IReadOnlyList<SshKeyUse> Uses);

/// <summary>
/// One attachment the detach was asked to remove.
/// </summary>
internal sealed record SshKeyDetach(SshKey Key, SshKeyUse Use);

/// <summary>
/// One computer a key sits in, and the account the computer is using.
/// </summary>
internal sealed record SshAttachedKey(SshKey Key, string User);

/// <summary>
/// The sentences the SSH window writes for a key.
/// </summary>
internal static class SshKeyLines
{
    /// <summary>
    /// The characters the sentences keep of a fingerprint - enough to tell keys apart.
    /// </summary>
    private const int PrintSigns = 12;

    /// <summary>
    /// A fingerprint as it is shown: the kind of mark, and the first few characters of it.
    /// </summary>
    public static string ShortPrint(SshKey key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // With no colon, the index is -1, so the prefix becomes empty and the whole fingerprint
        // counts as the body.
        var prefix = key.Fingerprint.IndexOf(':', StringComparison.Ordinal);

        // For "SHA256:abcdefghijklmnop", body is "abcdefghijklmnop" and the result is
        // "SHA256:abcdefghijkl", since only twelve characters follow the colon.
        var body = key.Fingerprint[(prefix + 1)..];

        return key.Fingerprint[..(prefix + 1)]
            + (body.Length > PrintSigns ? body[..PrintSigns] : body);
    }

    /// <summary>
    /// What a row beside the key's name says - the kind of key and its fingerprint, and that the file is not on disk.
    /// </summary>
    public static string Print(SshKey key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // For example, "ssh-ed25519 · SHA256:abcdefghijkl", with " · the file of the key is gone"
        // appended when IsLost.
        var line = key.Algorithm + " · " + ShortPrint(key);

        return key.IsLost ? line + " · " + Tr.T("the file of the key is gone") : line;
    }

    /// <summary>
    /// What a row beside a computer's name says, inside the key's own window. The account is left out where there is
    /// none.
    /// </summary>
    public static string Attached(SshKey key, string? account)
    {
        ArgumentNullException.ThrowIfNull(key);

        var line = ShortPrint(key);

        // A null account adds nothing, but an empty string still adds a trailing " · ".
        if (account is not null)
        {
            line += " · " + account;
        }

        return key.IsLost ? line + " · " + Tr.T("the file of the key is gone") : line;
    }

    /// <summary>
    /// The day a key was made.
    /// </summary>
    public static string Created(SshKey key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // The date is converted to local time first, so a key made late at night in UTC shows the
        // user's own day; the year is not shown.
        var local = key.Created.ToLocalTime();

        return Tr.F("Created {0}", Tr.F("{0} {1}", local.Day, Month(local.Month)));
    }

    /// <summary>
    /// The computers a key is attached to, on one line, or that there are none.
    /// </summary>
    public static string AttachedTo(SshKeyShown shown)
    {
        ArgumentNullException.ThrowIfNull(shown);

        // Two uses give "PC1 · root, PC2 · admin"; the order is the order of Uses.
        return shown.Uses.Count == 0
            ? Tr.T("Not attached to any PC")
            : string.Join(", ", shown.Uses.Select(use => use.Line));
    }

    /// <summary>
    /// A refused detach, with the computer it was asked of in front of the computer's reason.
    /// </summary>
    public static string NotDetached(string pc, string reason)
        => Tr.F("{0}: {1}", pc, reason);

    /// <summary>
    /// A DateTime month is always 1 to 12, so the default arm only ever serves December.
    /// </summary>
    private static string Month(int month) => month switch
    {
        1 => Tr.T("January"),
        2 => Tr.T("February"),
        3 => Tr.T("March"),
        4 => Tr.T("April"),
        5 => Tr.T("May"),
        6 => Tr.T("June"),
        7 => Tr.T("July"),
        8 => Tr.T("August"),
        9 => Tr.T("September"),
        10 => Tr.T("October"),
        11 => Tr.T("November"),
        _ => Tr.T("December"),
    };
}
