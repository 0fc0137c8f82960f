/*
 * The protection rules shared by the host's small records (trust.json, pairs.json): a record and
 * its directory count as protected only when they are no reparse point, are owned by a trusted
 * SID, and no access entry lets anybody else write, delete or re-permission them. OpenChecked
 * opens a record after checking both and returns its stamp; TryLock holds a sibling lock file open
 * for the whole of a change; Replace writes a new record beside the old one with the owner's
 * security and moves it into place. Only Windows has these rules: callers check the platform first.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galnevia.Host.Runtime.Trust;

/// <summary>
/// Reads and replaces a record file only while it and its directory are protected for the owner
/// and the trusted SIDs.
/// </summary>
internal static class ProtectedRecordFile
{
    /// <summary>How long TryLock waits for another writer to let go of the lock.</summary>
    private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(5);

    /// <summary>How often TryLock tries again while it waits.</summary>
    private static readonly TimeSpan LockRetry = TimeSpan.FromMilliseconds(50);

    /// <summary>Rights by which an access entry could change the record or its directory.</summary>
    private const FileSystemRights ChangingRights =
        FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
        | FileSystemRights.WriteAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>The generic rights that include writing.</summary>
    private const int GenericWriteOrAll = 0x40000000 | 0x10000000;

    /// <summary>CREATOR OWNER, which an inherit-only entry of a directory names for whoever creates a file.</summary>
    private static readonly SecurityIdentifier CreatorOwner = new(WellKnownSidType.CreatorOwnerSid, null);

    /// <summary>The owner new records get, and the SIDs allowed to own and change them.</summary>
    internal record Access(SecurityIdentifier Owner, IReadOnlySet<SecurityIdentifier> TrustedSids);

    /// <summary>What identifies one version of a record file: its size and its last write.</summary>
    internal readonly record struct Stamp(long Length, long LastWriteTicks);

    /// <summary>
    /// The access of the data directory (as the service's DataDirectoryAccess gives it): the
    /// administrators own new records, and the system and the administrators are trusted, so a
    /// record that an administrator writes is one that the service, running as the system, reads.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static Access WindowsAccess => Current.Access;

    /// <summary>Whether the attributes name a reparse point or a directory, neither of which is a record.</summary>
    internal static bool IsReparsePointOrDirectory(FileAttributes attributes)
        => (attributes & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0;

    /// <summary>
    /// Opens the record for reading after checking the directory and the file, or gives null with
    /// the reason. A missing file throws as opening it would.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static FileStream? OpenChecked(string path, string directory, IReadOnlySet<SecurityIdentifier> trustedSids,
        out Stamp? stamp, out string? issue)
    {
        stamp = null;
        issue = DirectoryIssue(directory, trustedSids);
        if (issue is not null)
            return null;

        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Checked on the open handle, so the file read is the file checked.
            if (IsReparsePointOrDirectory(File.GetAttributes(stream.SafeFileHandle)))
                issue = "the record is a reparse point or a directory";
            else
                issue = DescriptorIssue(Descriptor(stream.GetAccessControl()), trustedSids, directory: false);
            if (issue is not null)
            {
                stream.Dispose();
                return null;
            }

            stamp = StampOf(stream);
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Why the record or its directory is not protected, or null when both are.</summary>
    [SupportedOSPlatform("windows")]
    internal static string? ProtectionIssue(string path, string directory, IReadOnlySet<SecurityIdentifier> trustedSids)
    {
        try
        {
            using var stream = OpenChecked(path, directory, trustedSids, out _, out var issue);
            return issue;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"the record cannot be checked: {ex.Message}";
        }
    }

    /// <summary>Why the directory is not protected, or null when it is.</summary>
    [SupportedOSPlatform("windows")]
    internal static string? DirectoryIssue(string directory, IReadOnlySet<SecurityIdentifier> trustedSids)
    {
        var info = new DirectoryInfo(directory);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            return "the directory of the record is a reparse point";
        return DescriptorIssue(Descriptor(info.GetAccessControl()), trustedSids, directory: true);
    }

    /// <summary>
    /// Checks a security descriptor: a trusted owner, an access list, and no entry that lets an
    /// untrusted SID change the object. On a file, entries that only pass to children do not count.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static string? DescriptorIssue(RawSecurityDescriptor descriptor, IReadOnlySet<SecurityIdentifier> trustedSids, bool directory)
    {
        var what = directory ? "the directory of the record" : "the record";
        if (descriptor.Owner is not { } owner || !trustedSids.Contains(owner))
            return $"{what} is owned by {descriptor.Owner?.Value ?? "nobody"}";
        // A missing access list lets everybody in.
        if (descriptor.DiscretionaryAcl is not { } acl)
            return $"{what} has no access list";

        foreach (var ace in acl)
        {
            if (ace is not CommonAce { AceQualifier: AceQualifier.AccessAllowed } allowed)
                continue;
            var inheritOnly = (allowed.AceFlags & AceFlags.InheritOnly) != 0;
            if (inheritOnly && !directory)
                continue;
            if (((FileSystemRights)allowed.AccessMask & ChangingRights) == 0 && (allowed.AccessMask & GenericWriteOrAll) == 0)
                continue;
            // CREATOR OWNER stands for whoever creates a file in the directory, who must already
            // be able to write there.
            if (inheritOnly && allowed.SecurityIdentifier == CreatorOwner)
                continue;
            if (!trustedSids.Contains(allowed.SecurityIdentifier))
                return $"{allowed.SecurityIdentifier.Value} may change {what}";
        }

        return null;
    }

    /// <summary>
    /// Takes the lock file of a change, held open without sharing until the stream is disposed,
    /// or gives null with the reason. Another writer is waited for a few seconds.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static FileStream? TryLock(string directory, string lockName, Access access,
        out string? error, out bool unprotected, bool throwOnAccessDenied = false)
    {
        unprotected = false;
        try
        {
            error = DirectoryIssue(directory, access.TrustedSids);
            if (error is not null)
            {
                unprotected = true;
                return null;
            }

            var file = new FileInfo(Path.Combine(directory, lockName));
            var deadline = DateTime.UtcNow + LockWait;
            while (true)
            {
                try
                {
                    var stream = file.Create(FileMode.OpenOrCreate, FileSystemRights.Read | FileSystemRights.Write,
                        FileShare.None, 4096, FileOptions.None, NewFileSecurity(access));
                    if (IsReparsePointOrDirectory(File.GetAttributes(stream.SafeFileHandle)))
                    {
                        stream.Dispose();
                        error = "the lock of the record is a reparse point";
                        unprotected = true;
                        return null;
                    }

                    return stream;
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    // Another writer holds the lock; it is asked for again shortly.
                    Thread.Sleep(LockRetry);
                }
            }
        }
        catch (UnauthorizedAccessException ex) when (!throwOnAccessDenied)
        {
            error = $"the record cannot be locked: {ex.Message}";
            unprotected = true;
            return null;
        }
        catch (IOException ex)
        {
            error = $"the record cannot be locked: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Writes the bytes to a sibling file made with the owner's security, flushes it to disk and
    /// moves it over the record, then gives the stamp of the record as it now is.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static Stamp Replace(string path, ReadOnlySpan<byte> bytes, Access access)
    {
        var replacement = new FileInfo(path + ".~new");
        // A temporary left by an interrupted run is removed, since CreateNew fails on it.
        File.Delete(replacement.FullName);
        try
        {
            using (var output = replacement.Create(FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096,
                FileOptions.None, NewFileSecurity(access)))
            {
                output.Write(bytes);
                output.Flush(flushToDisk: true);
            }
            File.Move(replacement.FullName, path, overwrite: true);
        }
        finally
        {
            try { File.Delete(replacement.FullName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        using var written = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return StampOf(written);
    }

    /// <summary>
    /// The security of a new record: owned by the access's owner, not inheriting, and with full
    /// control for each trusted SID only.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static FileSecurity NewFileSecurity(Access access)
    {
        var security = new FileSecurity();
        security.SetOwner(access.Owner);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in access.TrustedSids)
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }

    [SupportedOSPlatform("windows")]
    private static RawSecurityDescriptor Descriptor(FileSystemSecurity security)
        => new(security.GetSecurityDescriptorBinaryForm(), 0);

    private static Stamp StampOf(FileStream stream)
        => new(RandomAccess.GetLength(stream.SafeFileHandle), File.GetLastWriteTimeUtc(stream.SafeFileHandle).Ticks);

    /// <summary>Built on first use, after the caller's platform check.</summary>
    [SupportedOSPlatform("windows")]
    private static class Current
    {
        internal static readonly Access Access = Make();

        private static Access Make()
        {
            return new Access(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), new HashSet<SecurityIdentifier>
            {
                new(WellKnownSidType.LocalSystemSid, null),
                new(WellKnownSidType.BuiltinAdministratorsSid, null),
            });
        }
    }
}
