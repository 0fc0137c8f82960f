/*
 * Walks from the given file up through each parent folder to the root, reading every owner and
 * access list, and collects each untrusted account holding a right that could change, replace or
 * remove the file. Check drives the walk and picks, per level, which rights matter. AddWriters
 * replays each list's rules in order to work out what every SID is in effect allowed. Writer and
 * NameOf turn a finding into a record, sharing one name cache across all levels. A network path,
 * or any list that cannot be read, gives Unknown rather than a partial list.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galnevia.Host.Platform.Camera;

/// <summary>
/// One account that is allowed to write to the Media Foundation source DLL, or to change a
/// folder above it.
/// </summary>
/// <param name="Sid">The account, as the string form of its SID, so it cannot be misread.</param>
/// <param name="Account">The account's name, for somebody reading what was found.</param>
/// <param name="Location">Where the access was found.</param>
/// <param name="Right">What the account is allowed to do there, in words.</param>
public sealed record SourceFileWriter(string Sid, string Account, string Location, string Right)
{
    /// <summary>
    /// Joins name, right and place, so an untrusted owner of C:\a reads as the account name
    /// followed by "can change who may write to it, as its owner (C:\a)".
    /// </summary>
    public override string ToString()
        => $"{Account} can {Right} ({Location})";
}

/// <summary>
/// The answer to <see cref="MediaSourceFile.Check"/>.
/// </summary>
/// <param name="Protection">
/// <see cref="SourceFileProtection.Protected"/> when no account below that is trusted may
/// write; <see cref="SourceFileProtection.Replaceable"/> when at least one account, another
/// than Administrators or SYSTEM, is allowed to; <see cref="SourceFileProtection.Unknown"/>
/// when the file could not be judged at all.
/// </param>
/// <param name="Writers">Every such account, in the order an access list reports them.</param>
/// <param name="Problem">Why the file could not be judged, when that is the answer.</param>
public sealed record SourceFileCheck(
    SourceFileProtection Protection,
    IReadOnlyList<SourceFileWriter> Writers,
    string? Problem = null)
{
    /// <summary>The answer when the file, and every place above it, refuses a lesser account.</summary>
    public static SourceFileCheck Protected { get; } = new(SourceFileProtection.Protected, Array.Empty<SourceFileWriter>());
}

/// <summary>
/// Whether the Media Foundation source DLL is placed somewhere an ordinary account could
/// write to it.
///
/// Registering it runs the DLL inside every program that shows this machine a camera, under
/// their name. One account with a Write, Delete, owner or list-change right on the file or a
/// folder above it lets that account write to, replace, or remove the DLL afterwards. This
/// looks for such an account, in the file itself and in every folder above it.
///
/// Administrators, SYSTEM, and the machine's own installer are what ordinary use needs and
/// are never reported.
/// </summary>
public static class MediaSourceFile
{
    /// <summary>
    /// Everything a granted right on the file can amount to: CreateFiles and AppendData are
    /// writing to it, and Delete, ChangePermissions and TakeOwnership decide who may change
    /// any of it. The other write rights change nothing of the file's code and are not counted.
    /// </summary>
    private const FileSystemRights FileRights = FileSystemRights.CreateFiles
        | FileSystemRights.AppendData
        | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions
        | FileSystemRights.TakeOwnership;

    /// <summary>
    /// The rights that are decisive in the folder holding the file: a lesser account who may
    /// add files there, delete within it, or change who may, can put another file in its place.
    /// </summary>
    private const FileSystemRights HoldingFolderRights = FileSystemRights.CreateFiles
        | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions
        | FileSystemRights.TakeOwnership;

    /// <summary>
    /// The rights that are decisive in a folder further up: deleting or renaming what is in
    /// it, or changing who may. Adding a file there changes nothing of the file below.
    /// </summary>
    private const FileSystemRights FolderRights = FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions
        | FileSystemRights.TakeOwnership;

    /// <summary>Looks at the file and every place above it.</summary>
    public static SourceFileCheck Check(string fullPath)
        => Check(fullPath, ReadAccessList);

    /// <summary>Looks at the file and every place above it, reading each access list through a seam.</summary>
    internal static SourceFileCheck Check(string fullPath, Func<string, bool, FileSystemSecurity> readAccessList)
    {
        // An access list is not carried over a network share - the share's own rights are
        // what answer for it, and they are not read here.
        if (IsNetworkPath(fullPath))
            return new SourceFileCheck(
                SourceFileProtection.Unknown,
                Array.Empty<SourceFileWriter>(),
                "the file is on a network share, which cannot be judged from here");

        // Findings from every level end up in this one list, and the file's own findings come
        // before those of its folders.
        var writers = new List<SourceFileWriter>();
        // SID string to account name, shared by every level, so an account that turns up at
        // several places is looked up only once.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);

        // Holds the place being read, so the catch below can name the one whose list failed.
        string? place = fullPath;

        try
        {
            // Level 0 is the file, level 1 the folder holding it, and anything higher an ancestor.
            // For example, C:\a\b.dll is read, then C:\a, then C:\, after which GetDirectoryName
            // returns null and the walk ends.
            for (int level = 0; place != null; level++)
            {
                // The second argument has the reader open the place as a file only at level 0;
                // every higher level is read as a folder.
                var security = readAccessList(place, level == 0);

                // The rights that are decisive there: adding a file counts only in the
                // folder that holds the file itself
                FileSystemRights decisive = level switch
                {
                    0 => FileRights,
                    1 => HoldingFolderRights,
                    _ => FolderRights,
                };

                // The folder flag lets AddWriters skip rules that only pass to children, and word
                // CreateFiles as adding files rather than writing.
                AddWriters(security, place, decisive, isFolder: level > 0, writers, names);

                place = Path.GetDirectoryName(place);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or NotSupportedException or ArgumentException
            or System.Security.SecurityException)
        {
            // One unreadable level makes the whole answer Unknown and drops any writers already
            // found, since the place that was not read could hold a writer too.
            return new SourceFileCheck(
                SourceFileProtection.Unknown,
                Array.Empty<SourceFileWriter>(),
                $"the access list of {place} cannot be read: {exception.Message}");
        }

        // No writer anywhere gives the shared Protected instance, whose writer list is empty.
        return writers.Count > 0
            ? new SourceFileCheck(SourceFileProtection.Replaceable, writers)
            : SourceFileCheck.Protected;
    }

    /// <summary>
    /// SYSTEM, Administrators, and the machine's own installer's service account. Anything
    /// else is an account ordinary use can run as without being asked.
    /// </summary>
    private static bool IsTrusted(SecurityIdentifier sid)
        => TrustedSids.Contains(sid.Value, StringComparer.Ordinal);

    /// <summary>
    /// Matched against the SID's string form with an ordinal comparison, so an entry must be
    /// written exactly as SecurityIdentifier.Value gives it.
    /// </summary>
    private static readonly string[] TrustedSids =
    {
        "S-1-5-18",
        "S-1-5-32-544",

        // The per-service SID of the service Windows' own installer runs under. Doing
        // without it would report every installed copy as one an account beneath
        // Administrators can change - which it is not.
        "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464",
    };

    /// <summary>
    /// Both branches ask only for the access rules and the owner, the two sections AddWriters
    /// reads; isFile decides whether the path is opened as a file or a directory.
    /// </summary>
    private static FileSystemSecurity ReadAccessList(string path, bool isFile)
        => isFile
            ? new FileInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
            : new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);

    /// <summary>
    /// A path counts as on a share when it is in the extended \\?\UNC\ form, or when it starts with
    /// two backslashes but is not a \\?\ or \\.\ device path. So \\host\share\x.dll is a share,
    /// while \\?\C:\x.dll is local.
    /// </summary>
    private static bool IsNetworkPath(string path)
        => path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
        || (path.StartsWith(@"\\", StringComparison.Ordinal)
            && !path.StartsWith(@"\\?\", StringComparison.Ordinal)
            && !path.StartsWith(@"\\.\", StringComparison.Ordinal));

    /// <summary>
    /// Folds one place's owner and access rules into the writers that are not trusted.
    /// </summary>
    private static void AddWriters(
        FileSystemSecurity security, string location, FileSystemRights decisive, bool isFolder,
        List<SourceFileWriter> writers, Dictionary<string, string> names)
    {
        // Losing the right to change who may write to a file is what letting somebody
        // else be its owner takes away, so the owner has the right whatever the list says
        if (security.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner
            && !IsTrusted(owner))
        {
            // An untrusted owner is reported even when no rule grants it anything. If rules also
            // grant it decisive rights, it is reported a second time for those.
            writers.Add(Writer(owner, location, "change who may write to it, as its owner", names));
        }

        // Rules are read in the list's order, and the first rule that decides a right for an
        // account decides it - what an access check itself does. An Allow adds only what no
        // earlier Deny took, a Deny takes only what no earlier Allow gave.
        //
        // Every identity is read and compared as its SID. Everything else about it - the
        // account's name, the enumeration, what the rule is held in - decides neither what
        // an account is allowed to do nor whether the two a list gives the same account
        // belong together
        var decisions = new Dictionary<SecurityIdentifier, (int Allowed, int Denied)>();

        // Rules come back with identities as SIDs, explicit and inherited alike, in the order the
        // list holds them, which the first-decides replay below depends on.
        var rules = security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier));

        for (int i = 0; i < rules.Count; i++)
        {
            // An entry that is not a file-system rule carries no file rights to weigh here.
            if (rules[i] is not FileSystemAccessRule rule)
                continue;

            // Trusted accounts and creator placeholders are never tallied, so they can never reach
            // the writers list through a rule.
            if (rule.IdentityReference is not SecurityIdentifier sid
                || IsTrusted(sid) || IsCreatorPlaceholder(sid))
            {
                continue;
            }

            // A rule that only passes to folders beneath is not a right on this location
            if (isFolder && (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0)
                continue;

            // A rule may hold generic rights rather than file rights; reading it as the file
            // rights it stands for is what an access check does, and how it is reported
            var granted = VirtualCameraRegistration.ExpandGenericRights((int)rule.FileSystemRights);
            // A ref into the dictionary entry, created as (0, 0) the first time a SID is seen, so
            // the updates below land in the dictionary without a second lookup.
            ref var held = ref CollectionsMarshal.GetValueRefOrAddDefault(decisions, sid, out _);

            // Each rule only touches bits that no earlier rule for the same SID has decided, which
            // is what makes the first rule win.
            if (rule.AccessControlType == AccessControlType.Deny)
            {
                // Only what nothing allows is taken away: Allow Write, Deny Write is allowed
                held.Denied |= granted & ~held.Allowed;
            }
            else
            {
                // The mirror case: Deny Write followed by Allow Write leaves Denied = Write, and
                // the Allow adds nothing, so the account is refused.
                held.Allowed |= granted & ~held.Denied;
            }
        }

        // Only what was allowed counts here; denied bits matter solely through having blocked a
        // later Allow.
        foreach (var (sid, rights) in decisions)
        {
            // Masked by the level's decisive rights. A folder two levels up that grants an account
            // only CreateFiles gives 0 here, since FolderRights leaves that bit out, so the
            // account is not reported.
            var effective = (FileSystemRights)(rights.Allowed & (int)decisive);

            // Every decisive bit maps to at least one phrase in Describe, so a reported right is
            // never an empty string.
            if (effective != 0)
                writers.Add(Writer(sid, location, Describe(effective, isFolder), names));
        }
    }

    /// <summary>
    /// A rule given to a Creator Owner or Creator Group placeholder - the S-1-3- SIDs - is a
    /// template for what is created beneath, not a right any account holds on this place.
    /// </summary>
    private static bool IsCreatorPlaceholder(SecurityIdentifier sid)
        => sid.Value.StartsWith("S-1-3-", StringComparison.Ordinal);

    /// <summary>What an account holding these rights may do, in words worth showing.</summary>
    private static string Describe(FileSystemRights rights, bool isFolder)
    {
        var parts = new List<string>();

        // On a file, CreateFiles is the same bit as writing data, so either bit reads as writing.
        if ((rights & (FileSystemRights.CreateFiles | FileSystemRights.AppendData)) != 0 && !isFolder)
            parts.Add("write to it");

        // In a folder, CreateFiles is taking files into it
        if ((rights & FileSystemRights.CreateFiles) != 0 && isFolder)
            parts.Add("add files to it");

        // Only folders can carry this, since FileRights leaves it out of the file's mask.
        if ((rights & FileSystemRights.DeleteSubdirectoriesAndFiles) != 0)
            parts.Add("delete what is in it");

        if ((rights & FileSystemRights.Delete) != 0)
            parts.Add("delete or rename it");

        // Both rights share one phrase, because holding either lets the account rewrite the access
        // list.
        if ((rights & (FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0)
            parts.Add("change who may write to it");

        // A folder granting DeleteSubdirectoriesAndFiles and ChangePermissions, for example, reads
        // "delete what is in it, change who may write to it".
        return string.Join(", ", parts);
    }

    /// <summary>
    /// One account found to be allowed a right: its name is looked up once per SID, and an
    /// unnamed SID is reported as such.
    /// </summary>
    private static SourceFileWriter Writer(
        SecurityIdentifier sid, string location, string right, Dictionary<string, string> names)
    {
        // Keyed by the SID string. The first sighting at any level resolves the name, and later
        // sightings reuse it.
        if (!names.TryGetValue(sid.Value, out var name))
            names[sid.Value] = name = NameOf(sid);

        return new SourceFileWriter(sid.Value, name, location, right);
    }

    /// <summary>The account's name, or its SID when the name cannot be worked out.</summary>
    private static string NameOf(SecurityIdentifier sid)
    {
        try
        {
            // Maps the SID to its account name. A SID with no account behind it throws.
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch (SystemException)
        {
            // A SID that cannot be named is shown as itself, so Account then equals Sid.
            return sid.Value;
        }
    }
}
