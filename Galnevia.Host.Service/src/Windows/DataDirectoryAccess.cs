/*
 * Builds the data directory's access control and applies it. Create produces a protected security
 * object that is owned by Administrators and grants inherited full control to LocalSystem and
 * Administrators. The public Apply trusts those two accounts and the current user as owners. A
 * directory that does not exist is created with this security. For an existing directory, links
 * are refused and ownership is checked unless the directory is already restricted. All content is
 * collected and checked before anything is written, so a refusal leaves every ACL unchanged. Only
 * then does the root get the rules, and each entry is reset to inherit them and take the same
 * owner.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galnevia.Host.Service.Windows;

/// <summary>
/// The ACL of the service's data directory and the way it is applied. The
/// directory is protected, owned by Administrators, and grants full control
/// to LocalSystem and Administrators only, inherited into all content.
///
/// An existing directory is taken over only when every entry in it has a
/// trusted owner — see <see cref="Apply(string)"/>.
/// </summary>
public static class DataDirectoryAccess
{
    /// <summary>
    /// Well-known SIDs that resolve locally without a domain SID.
    /// </summary>
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    public static DirectorySecurity Create()
    {
        var security = new DirectorySecurity();
        // Protection blocks rules inherited from the parent, and preserveInheritance false keeps
        // no copy of them.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var trustee in new[] { LocalSystem, Administrators })
        {
            // Container and object inheritance with no propagation flags apply each rule to the
            // directory itself, its subdirectories and its files.
            security.AddAccessRule(new FileSystemAccessRule(
                trustee,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        security.SetOwner(Administrators);
        return security;
    }

    public static void Apply(string directory)
    {
        using var installer = System.Security.Principal.WindowsIdentity.GetCurrent();
        var installingUser = installer.User;
        // When the process token has no user SID, only the two well-known accounts count as
        // trusted owners.
        var trustedOwners = installingUser is null
            ? new[] { LocalSystem, Administrators }
            : new[] { LocalSystem, Administrators, installingUser };
        Apply(directory, Create(), trustedOwners);
    }

    // An existing directory that is already restricted skips the owner
    // checks; otherwise the directory and every entry in it must have a
    // trusted owner, or the IOException names the offending entry. Links
    // are refused and never followed, which is why the content is walked
    // explicitly.
    internal static void Apply(
        string directory, DirectorySecurity security, IReadOnlyCollection<SecurityIdentifier> trustedOwners)
    {
        var root = new DirectoryInfo(directory);
        if (!root.Exists)
        {
            // The DACL is set along with creating the directory.
            root.Parent?.Create();
            security.CreateDirectory(root.FullName);
            return;
        }

        if (root.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException(
                $"'{root.FullName}' is a link, not a directory: remove it and run the command again.");
        }

        // This is the owner taken from the desired security, Administrators when it comes from
        // Create(). It is also stamped onto every entry by ResetToInherited.
        var owner = (SecurityIdentifier?)security.GetOwner(typeof(SecurityIdentifier));
        // An already restricted directory skips the owner checks below, but its content is still
        // checked for links.
        var restricted = IsRestricted(root, security, owner, trustedOwners);
        if (!restricted)
        {
            // Only the ownership decides whether the content may be taken over.
            RequireTrustedOwner(
                root,
                root.GetAccessControl(AccessControlSections.Owner),
                trustedOwners,
                root.FullName);
        }

        var content = new List<FileSystemInfo>();
        // Everything is collected before any check or write, so a link or untrusted owner found
        // deep inside throws before any ACL changes.
        Collect(root, content);
        foreach (var entry in content)
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException(
                    $"'{entry.FullName}' in the data directory is a link: remove it and run the command again.");
            }

            if (!restricted)
            {
                RequireTrustedOwner(entry, OwnerOf(entry), trustedOwners, root.FullName);
            }
        }

        // The directory gets the rules first; its content then inherits them.
        root.SetAccessControl(security);
        foreach (var entry in content)
        {
            ResetToInherited(entry, owner);
        }
    }

    /// <summary>
    /// True when the directory is already protected, owned by the given owner
    /// or a trusted one, and grants access only to the principals of the
    /// given security. Deny rules grant nothing and are accepted.
    /// </summary>
    private static bool IsRestricted(
        DirectoryInfo root,
        DirectorySecurity security,
        SecurityIdentifier? owner,
        IReadOnlyCollection<SecurityIdentifier> trustedOwners)
    {
        var actual = root.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        // && binds tighter than ||, so this returns false when the DACL is unprotected, when the
        // owner is not a SID, or when the owner is neither the desired owner nor a trusted one.
        if (!actual.AreAccessRulesProtected
            || actual.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier directoryOwner
            || directoryOwner != owner
               && !trustedOwners.Contains(directoryOwner))
        {
            return false;
        }

        // Only explicit rules of the desired security count; for Create() this set is LocalSystem
        // and Administrators.
        var allowed = security
            .GetAccessRules(true, false, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Select(rule => rule.IdentityReference)
            .ToHashSet();

        // Checks the directory's explicit and inherited rules alike. One allow rule for any other
        // SID makes the directory count as unrestricted and triggers the full ownership checks.
        return actual
            .GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .All(rule => rule.AccessControlType == AccessControlType.Deny
                         || allowed.Contains(rule.IdentityReference));
    }

    private static void Collect(DirectoryInfo directory, List<FileSystemInfo> content)
    {
        foreach (var entry in directory.EnumerateFileSystemInfos())
        {
            content.Add(entry);
            // Link directories are recorded but not entered, so Apply can refuse them without
            // reading anything behind them.
            if (entry is DirectoryInfo child && !entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                Collect(child, content);
            }
        }
    }

    // Reads the owner only.
    private static FileSystemSecurity OwnerOf(FileSystemInfo entry) => entry is DirectoryInfo directory
        ? directory.GetAccessControl(AccessControlSections.Owner)
        : ((FileInfo)entry).GetAccessControl(AccessControlSections.Owner);

    private static void RequireTrustedOwner(
        FileSystemInfo entry,
        FileSystemSecurity security,
        IReadOnlyCollection<SecurityIdentifier> trustedOwners,
        string root)
    {
        // An owner that cannot be read as a SID becomes null and is never trusted.
        var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        if (owner is not null && trustedOwners.Contains(owner))
        {
            return;
        }

        throw new IOException(
            $"'{entry.FullName}' was not created by an administrator or by this account (owner: {OwnerName(owner)}), so the data " +
            $"directory '{root}' is not taken over. Check what is in it or delete it, then run the command again.");
    }

    private static string OwnerName(SecurityIdentifier? owner)
    {
        if (owner is null)
        {
            return "unknown";
        }

        try
        {
            // Gives an account name such as "BUILTIN\Administrators"; if translation fails, the
            // raw SID string is shown.
            return owner.Translate(typeof(NTAccount)).Value;
        }
        catch (Exception error) when (error is IdentityNotMappedException or SystemException)
        {
            return owner.Value;
        }
    }

    private static void ResetToInherited(FileSystemInfo entry, SecurityIdentifier? owner)
    {
        void Prepare(FileSystemSecurity security)
        {
            // The entry keeps no rules of its own and inherits those of its
            // parent; the owner is the one of the directory's security.
            security.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
            // With no owner in the directory's security, the entry keeps its current owner.
            if (owner is not null)
            {
                security.SetOwner(owner);
            }
        }

        if (entry is DirectoryInfo directory)
        {
            // A fresh security object holds no explicit rules, so only the inheritance flag and
            // the owner are set on the entry.
            var security = new DirectorySecurity();
            Prepare(security);
            directory.SetAccessControl(security);
        }
        else
        {
            var security = new FileSecurity();
            Prepare(security);
            ((FileInfo)entry).SetAccessControl(security);
        }
    }
}
