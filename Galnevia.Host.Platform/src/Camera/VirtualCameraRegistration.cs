/*
 * Reads, writes and deletes the InprocServer32 registration of the source class under
 * HKLM\SOFTWARE\Classes in the 64-bit view, and judges the file it points at. Inspect climbs a
 * fixed ladder: no key, a bad path or threading model, a missing file, and only then the two file
 * checks. Problems from those file checks go into the detail text without changing the Registered
 * state. Register validates its argument, writes the values and returns a fresh Inspect of the
 * same key. The internal overloads take an already opened Classes key and an optional file
 * checker.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Galnevia.Host.Platform.Camera;

/// <summary>What the machine wide registration of the DirectShow source says.</summary>
public sealed record VirtualCameraRegistrationReport(
    VirtualCameraRegistrationState State,
    string? DllPath,
    string? ThreadingModel,
    LocalServiceAccess LocalServiceCanRead,
    string Detail)
{
    /// <summary>Who can change the file that the registration points at; the camera service loads it.</summary>
    public SourceFileProtection FileProtection { get; init; } = SourceFileProtection.Unknown;

    /// <summary>Who could change that file.</summary>
    public IReadOnlyList<SourceFileWriter> FileWriters { get; init; } = Array.Empty<SourceFileWriter>();

    /// <summary>True only when the source is registered and its file is protected.</summary>
    public bool IsUsable => State == VirtualCameraRegistrationState.Registered
        && FileProtection == SourceFileProtection.Protected;
}

/// <summary>
/// Reads and writes the machine wide registration of the DirectShow source.
///
/// The class is found through HKLM\Software\Classes rather than HKCR, which
/// also holds the per user hive: writing to HKCR from an elevated process
/// would redirect the registration to that user's HKCU.
/// </summary>
public static class VirtualCameraRegistration
{
    /// <summary>CLSID of the DirectShow source.</summary>
    public static readonly Guid SourceClassId = new("846FDFB1-CEC3-4F7C-B32C-0FFDA474A732");

    /// <summary>The same identifier written the way the registry shows it.</summary>
    public static string SourceClassIdText { get; } = SourceClassId.ToString("B").ToUpperInvariant();

    /// <remarks>Title of the class in the registry.</remarks>
    private const string ClassTitle = "Galnevia Camera";

    /// <summary>
    /// Inspect accepts this value in any casing, while Register writes it exactly as spelled here.
    /// </summary>
    private const string RequiredThreadingModel = "Both";

    /// <summary>Well known SIDs whose grants reach the LocalService account.</summary>
    private static readonly string[] LocalServiceSids =
    [
        "S-1-5-19",                                           // LocalService
        "S-1-1-0",                                            // Everyone
        "S-1-5-11",                                           // Authenticated Users
        "S-1-5-32-545",                                       // Users
        "S-1-5-6",                                            // Service
        "S-1-5-80-0",                                         // All services
        "S-1-5-80-3915894004-2104103821-3047269622-1811662266-774708259", // Service SID
        "S-1-5-15",                                           // This Organization
        "S-1-2-0",                                            // Local
    ];

    /// <summary>STANDARD_RIGHTS_READ | FILE_READ_ATTRIBUTES | FILE_READ_DATA | FILE_READ_EA | FILE_EXECUTE.</summary>
    private const int ReadAndExecuteRights = 0x00020001 | 0x00000080 | 0x00000001 | 0x00000008 | 0x00000020;

    /// <summary>
    /// Relative to HKLM. The public methods open that hive in the 64-bit view, so a 32-bit process
    /// reads and writes the same keys as a 64-bit one rather than the WOW6432Node copy.
    /// </summary>
    private const string ClassesPath = @"SOFTWARE\Classes";

    /// <summary>Reads the registration from this machine without changing it.</summary>
    public static VirtualCameraRegistrationReport Inspect()
    {
        using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? classes = hklm.OpenSubKey(ClassesPath);
        // A missing Classes key is passed on as null and reported as NotRegistered.
        return Inspect(classes);
    }

    /// <summary>Reads the registration out of a possibly absent SOFTWARE\Classes key.</summary>
    internal static VirtualCameraRegistrationReport Inspect(RegistryKey? classes, Func<string, SourceFileCheck>? checkFile = null)
    {
        using RegistryKey? serverKey = classes?.OpenSubKey($"CLSID\\{SourceClassIdText}\\InprocServer32");
        // Because the open is null-conditional, a missing Classes key, a missing class key and a
        // missing InprocServer32 subkey all end here.
        if (serverKey is null)
        {
            return new VirtualCameraRegistrationReport(
                VirtualCameraRegistrationState.NotRegistered,
                null, null,
                LocalServiceAccess.Unknown,
                $"class {SourceClassIdText} has no InprocServer32 key");
        }

        // The unnamed default value holds the DLL path. A value that is not a string becomes null
        // and is treated as missing.
        string? dllPath = serverKey.GetValue(null) as string;
        string? threadingModel = serverKey.GetValue("ThreadingModel") as string;

        // Only a fully qualified path passes: C:\x\cam.dll is accepted, while cam.dll or
        // \x\cam.dll is reported as Incomplete.
        if (string.IsNullOrWhiteSpace(dllPath) || !Path.IsPathFullyQualified(dllPath))
        {
            return new VirtualCameraRegistrationReport(
                VirtualCameraRegistrationState.Incomplete,
                dllPath, threadingModel,
                LocalServiceAccess.Unknown,
                $"the path of the media source is not a full path: '{dllPath}'");
        }

        // The comparison is ordinal and ignores case, so 'both' is accepted, while 'Apartment' or
        // a missing value (null) is Incomplete.
        if (!string.Equals(threadingModel, RequiredThreadingModel, StringComparison.OrdinalIgnoreCase))
        {
            return new VirtualCameraRegistrationReport(
                VirtualCameraRegistrationState.Incomplete,
                dllPath, threadingModel,
                LocalServiceAccess.Unknown,
                $"the threading model is '{threadingModel}', it has to be {RequiredThreadingModel}");
        }

        // Existence is checked only after the path and threading model pass, so a report never
        // says FileMissing for a relative path.
        if (!File.Exists(dllPath))
        {
            return new VirtualCameraRegistrationReport(
                VirtualCameraRegistrationState.FileMissing,
                dllPath, threadingModel,
                LocalServiceAccess.Unknown,
                $"the file {dllPath} does not exist");
        }

        // The two checks run independently and neither stops the other; their outcomes are
        // combined below.
        LocalServiceAccess localService = LocalServiceReadAccess(dllPath);
        // A caller can pass its own checker; otherwise MediaSourceFile.Check supplies the
        // protection, the writers and the problem text.
        SourceFileCheck protection = (checkFile ?? MediaSourceFile.Check)(dllPath);

        // A registration that either locks LocalService out or lets an ordinary
        // user change the file says so in its detail.
        List<string> writeProblems = [];

        // Only an explicit No adds a problem; Unknown, for an ACL that could not be read, adds
        // nothing here.
        if (localService == LocalServiceAccess.No)
        {
            writeProblems.Add("LocalService may not read and execute that file");
        }

        // Only Replaceable and Unknown add text; every other protection value leaves the list
        // unchanged.
        switch (protection.Protection)
        {
            case SourceFileProtection.Replaceable:
                writeProblems.Add(
                    $"ordinary accounts can replace it: {DescribeWriters(protection.Writers)}. The camera service loads it, "
                    + "so it has to lie where only administrators can write, for example under Program Files");
                break;

            case SourceFileProtection.Unknown:
                // Not being able to say is not the same as being safe.
                writeProblems.Add($"who can replace it cannot be told: {protection.Problem}");
                break;
        }

        // With both problems the text reads 'registered at <path>, but LocalService may not read
        // and execute that file, and ordinary accounts can replace it: ...'.
        string detail = writeProblems.Count == 0
            ? $"registered at {dllPath}"
            : $"registered at {dllPath}, but " + string.Join(", and ", writeProblems);

        // The state is Registered even when the file checks fail. IsUsable also requires
        // FileProtection to be Protected, so a LocalService read problem on its own shows only in
        // the detail and in LocalServiceCanRead.
        return new VirtualCameraRegistrationReport(
            VirtualCameraRegistrationState.Registered,
            dllPath, threadingModel,
            localService,
            detail)
        {
            FileProtection = protection.Protection,
            FileWriters = protection.Writers,
        };
    }

    /// <summary>At most a few names; the report goes into a dialog and a log line.</summary>
    private static string DescribeWriters(IReadOnlyList<SourceFileWriter> writers)
    {
        // With five writers the first three are joined by '; ' and the text ends with '; and 2
        // more'; three or fewer writers are all shown.
        string shown = string.Join("; ", writers.Take(3));
        return writers.Count > 3 ? $"{shown}; and {writers.Count - 3} more" : shown;
    }

    /// <summary>
    /// Writes the registration, pointing the camera class at the given file.
    /// Requires an elevated process.
    /// </summary>
    public static VirtualCameraRegistrationReport Register(string dllPath)
    {
        using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey classes = OpenForWriting(hklm, ClassesPath)
            ?? throw new InvalidOperationException(@"HKLM\SOFTWARE\Classes cannot be opened for writing");
        // OpenForWriting returns null only when the key is absent, which becomes the
        // InvalidOperationException above; a refused access arrives as
        // UnauthorizedAccessException.
        return Register(classes, dllPath);
    }

    /// <summary>Writes the registration under an already opened SOFTWARE\Classes key.</summary>
    internal static VirtualCameraRegistrationReport Register(RegistryKey classes, string dllPath, Func<string, SourceFileCheck>? checkFile = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dllPath);

        // All argument checks run before any registry write, so a bad argument leaves the existing
        // registration untouched.
        if (!Path.IsPathFullyQualified(dllPath))
        {
            throw new ArgumentException($"'{dllPath}' is not a full path", nameof(dllPath));
        }

        if (!File.Exists(dllPath))
        {
            throw new ArgumentException($"the file {dllPath} does not exist", nameof(dllPath));
        }

        // GetFullPath collapses '.' and '..' segments, so C:\a\..\b\cam.dll is stored as
        // C:\b\cam.dll.
        string fullPath = Path.GetFullPath(dllPath);

        // CreateSubKey opens the key when it already exists, so registering again overwrites the
        // values in place instead of failing.
        using (RegistryKey key = classes.CreateSubKey($"CLSID\\{SourceClassIdText}"))
        {
            // The class key's default value carries only the title; Inspect never reads it.
            key.SetValue(null, ClassTitle);

            using (RegistryKey server = key.CreateSubKey("InprocServer32"))
            {
                server.SetValue(null, fullPath);
                // Written alongside the path, so the threading model check in Inspect passes.
                server.SetValue("ThreadingModel", RequiredThreadingModel);
            }
        }

        // Reading back through Inspect makes the returned report reflect what the registry now
        // holds, including the file checks, rather than merely that the writes returned.
        return Inspect(classes, checkFile);
    }

    /// <summary>Removes the registration. Requires an elevated process.</summary>
    public static bool Unregister()
    {
        using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? classes = OpenForWriting(hklm, ClassesPath);
        // A Classes key that cannot be found counts as nothing to remove and yields false.
        return classes is not null && Unregister(classes);
    }

    /// <summary>Deletes the registration but leaves the file it pointed at alone.</summary>
    internal static bool Unregister(RegistryKey classes)
    {
        using RegistryKey? registered = classes.OpenSubKey($"CLSID\\{SourceClassIdText}");
        // False means there was no registration to remove; it is not an error.
        if (registered is null)
        {
            return false;
        }

        // With throwOnMissingSubKey false, a key removed between the open above and this delete
        // does not throw. The DLL itself is never touched.
        classes.DeleteSubKeyTree($"CLSID\\{SourceClassIdText}", throwOnMissingSubKey: false);
        return true;
    }

    /// <summary>Opens a key for writing and turns a refused access into one exception type.</summary>
    internal static RegistryKey? OpenForWriting(RegistryKey parent, string path)
    {
        try
        {
            return parent.OpenSubKey(path, writable: true);
        }
        catch (System.Security.SecurityException exception)
        {
            // OpenSubKey with write access can throw SecurityException when permission is missing.
            // Rewrapping it lets callers catch a single UnauthorizedAccessException, and a missing
            // key still returns null.
            throw new UnauthorizedAccessException(exception.Message, exception);
        }
    }

    /// <summary>
    /// Works out whether an account granted only through LocalService's account
    /// groups may read and execute the file, from the file's own ACL.
    /// </summary>
    internal static LocalServiceAccess LocalServiceReadAccess(string path)
    {
        // This is an ACL question, not the result of a file system call.
        try
        {
            // Only the access rules are requested, since the owner and audit sections play no part
            // in this answer.
            FileSecurity security = new FileInfo(path).GetAccessControl(AccessControlSections.Access);

            // The masks record, bit by bit, which rights an earlier entry for one of the listed
            // SIDs has already allowed or denied.
            int allowed = 0;
            int denied = 0;

            // Rules arrive in ACL order, explicit before inherited, and as SIDs rather than names
            // so they can be matched against the list.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(
                includeExplicit: true,
                includeInherited: true,
                targetType: typeof(SecurityIdentifier)))
            {
                // Entries for any account outside the list are skipped, including administrators.
                if (rule.IdentityReference is not SecurityIdentifier sid
                    || !LocalServiceSids.Contains(sid.Value, StringComparer.Ordinal))
                {
                    continue;
                }

                int rights = ExpandGenericRights((int)rule.FileSystemRights);

                if (rule.AccessControlType == AccessControlType.Deny)
                {
                    // A bit counts as denied only if no earlier entry allowed it, and as allowed
                    // only if no earlier entry denied it, so the first entry that mentions a right
                    // decides it. Example: Deny Everyone FILE_EXECUTE followed by Allow Users
                    // ReadAndExecute leaves FILE_EXECUTE denied, and the result is No.
                    denied |= rights & ~allowed;
                }
                else
                {
                    allowed |= rights & ~denied;
                }
            }

            // Every bit of ReadAndExecuteRights must be allowed; read access without execute, for
            // example, gives No.
            return (allowed & ReadAndExecuteRights) == ReadAndExecuteRights
                ? LocalServiceAccess.Yes
                : LocalServiceAccess.No;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or InvalidOperationException
            or PlatformNotSupportedException)
        {
            // A file whose ACL cannot be read gives Unknown rather than No.
            return LocalServiceAccess.Unknown;
        }
    }

    /// <summary>
    /// An ACE may name rights by their generic bits, which the access check
    /// resolves to a file's specific rights; fold them in before asking which
    /// specific rights an entry grants.
    /// </summary>
    internal static int ExpandGenericRights(int mask)
    {
        // GENERIC_ALL
        if ((mask & 0x10000000) != 0)
        {
            // Each generic bit adds the specific file rights it stands for and stays set itself;
            // only the specific bits are tested afterwards.
            mask |= (int)FileSystemRights.FullControl;
        }

        // GENERIC_READ
        if ((mask & unchecked((int)0x80000000)) != 0)
        {
            // Example: GENERIC_READ | GENERIC_EXECUTE (0xA0000000) gains ReadData,
            // ReadExtendedAttributes, ReadAttributes, ReadPermissions, ExecuteFile and
            // Synchronize. That covers every bit of ReadAndExecuteRights, so such an entry alone
            // yields Yes.
            mask |= (int)(FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions);
        }

        // GENERIC_WRITE
        if ((mask & 0x40000000) != 0)
        {
            mask |= (int)(FileSystemRights.Write | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize);
        }

        // GENERIC_EXECUTE
        if ((mask & 0x20000000) != 0)
        {
            mask |= (int)(FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes
                | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize);
        }

        return mask;
    }
}
