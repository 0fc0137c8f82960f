/*
 * Carries out the sign-in component's file and registry work on Windows. A file is placed by
 * copying it to a name ending .new and moving that over the target. When that move fails because
 * the target is held, the target is renamed to the first free name ending .old, .old1, .old2 and
 * so on, and the new file moves in. Those moved-aside names and any .new copy are what
 * LeftoverFiles later finds for deletion. Registry work always opens the 64-bit view of
 * HKEY_LOCAL_MACHINE and uses the key paths SignInComponentSetup derives from its class
 * identifier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;

using Microsoft.Win32;

namespace Galnevia.Host.Service.Windows;

/// <summary>
///   The sign-in component's operating-system boundary on a real Windows machine: files under
///   Program Files and keys in the 64-bit view of HKEY_LOCAL_MACHINE.
/// </summary>
public sealed class WindowsSignInComponentSystem : ISignInComponentSystem
{
    /// <summary>
    ///   The ending given to a held file that was moved out of the way.
    /// </summary>
    internal const string MovedAsideEnding = ".old";

    /// <summary>
    ///   The ending of the copy that waits to take the installed file's place.
    /// </summary>
    internal const string PendingEnding = ".new";

    /// <summary>
    ///   How many moved-aside files may pile up beside the installed one.
    /// </summary>
    private const int MaxMovedAside = 100;

    /// <inheritdoc />
    public string ProgramFilesDirectory
    {
        get
        {
            // A 64-bit process gets the native Program Files folder here, while a 32-bit process
            // would get the x86 folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }
    }

    /// <inheritdoc />
    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    /// <inheritdoc />
    public bool SameContent(string firstPath, string secondPath)
    {
        FileInfo first = new(firstPath);
        FileInfo second = new(secondPath);
        // Lengths are compared first, so files of different sizes are told apart without reading
        // them; equal sizes read both files whole into memory and compare them byte by byte.
        return first.Length == second.Length
            && File.ReadAllBytes(firstPath).AsSpan().SequenceEqual(File.ReadAllBytes(secondPath));
    }

    /// <inheritdoc />
    /// <remarks>
    ///   The file is copied beside the target first and then moved over it, so the target is never
    ///   half written. A target that is held open is moved aside and its new name returned.
    /// </remarks>
    public string? CopyFile(string sourcePath, string destinationPath)
    {
        // Creating the folder lets a first install succeed when neither the product folder nor its
        // subfolder exists yet, and does nothing when they do.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        string pending = destinationPath + PendingEnding;
        // Overwriting clears any .new file that an earlier failed attempt left behind.
        File.Copy(sourcePath, pending, overwrite: true);
        try
        {
            return PutInPlace(pending, destinationPath);
        }
        catch
        {
            // On any failure the pending copy is removed, quietly, so a failure to delete it
            // cannot hide the exception being rethrown.
            DeleteQuietly(pending);
            throw;
        }
    }

    /// <summary>
    ///   Moves the pending copy over the installed file, moving a held file aside when it has to.
    /// </summary>
    /// <param name="pending">The pending copy.</param>
    /// <param name="destinationPath">The installed file.</param>
    /// <returns>Where a held file was moved to, or <see langword="null"/> when none was.</returns>
    private static string? PutInPlace(string pending, string destinationPath)
    {
        try
        {
            // In the common case the target is absent or not held, and this single rename replaces
            // it.
            File.Move(pending, destinationPath, overwrite: true);
            return null;
        }
        catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && File.Exists(destinationPath))
        {
            // The filter only lets failures through to here when a target still exists, so a
            // rename failure with nothing in the way propagates unchanged.
            string movedAside;
            try
            {
                movedAside = MoveAside(destinationPath);
            }
            catch (Exception asideError) when (asideError is IOException or UnauthorizedAccessException)
            {
                // The original failure says more than the failure to get out of its way.
                ExceptionDispatchInfo.Throw(ex);
                throw;
            }

            try
            {
                // Overwrite is false because the held file has just left this name; if something
                // else took the name meanwhile, the move fails instead of replacing that file.
                File.Move(pending, destinationPath, overwrite: false);
            }
            catch
            {
                // Puts the earlier file back so the installed path is not left empty; if this
                // restore also fails, its exception replaces the one from the move.
                File.Move(movedAside, destinationPath, overwrite: false);
                throw;
            }

            return movedAside;
        }
    }

    /// <summary>
    ///   Renames a file to the first free moved-aside name beside it.
    /// </summary>
    /// <param name="path">The file.</param>
    /// <returns>Its new name.</returns>
    private static string MoveAside(string path)
    {
        for (int index = 0; index < MaxMovedAside; index++)
        {
            // With an installed name X.dll, index 0 gives X.dll.old, index 1 gives X.dll.old1, and
            // so on up to X.dll.old99, the same forms IsLeftoverName accepts.
            string candidate = path + MovedAsideEnding + (index == 0 ? string.Empty : index.ToString(CultureInfo.InvariantCulture));
            if (!File.Exists(candidate))
            {
                // Overwrite false makes the move fail if another file takes the name between the
                // check and the rename, so no existing file is replaced.
                File.Move(path, candidate, overwrite: false);
                return candidate;
            }
        }

        // Reached when all 100 names are taken; this is an IOException, so PutInPlace catches it
        // and rethrows the original failure instead.
        throw new IOException($"{MaxMovedAside} files that a process holds are in the way beside '{path}'");
    }

    /// <summary>
    ///   Deletes a file, ignoring the failures a held or protected file produces.
    /// </summary>
    /// <param name="path">The file.</param>
    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> LeftoverFiles(string path)
    {
        string? directory = Path.GetDirectoryName(path);
        // Directory.Exists is false for a null or missing directory, so such a path yields an
        // empty list.
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }

        string name = Path.GetFileName(path);
        // The pattern name.* matches more than leftovers, so IsLeftoverName filters the matches;
        // sorting ignoring case gives the deletions a fixed order.
        return
        [
            .. Directory.EnumerateFiles(directory, name + ".*")
                .Where(file => IsLeftoverName(Path.GetFileName(file), name))
                .Order(StringComparer.OrdinalIgnoreCase)
        ];
    }

    /// <summary>
    ///   Decides whether a file name is a pending copy or a moved-aside file of the given name.
    /// </summary>
    /// <param name="fileName">The file name found.</param>
    /// <param name="name">The installed file's name.</param>
    /// <returns><see langword="true"/> for a leftover.</returns>
    private static bool IsLeftoverName(string fileName, string name)
    {
        // With name X.dll, the names X.dll.new, X.dll.old and X.dll.old12 are leftovers, while
        // X.dll.older and X.dll.old.bak are not, because only digits may follow .old; an empty
        // tail has no non-digit, so bare .old counts.
        if (string.Equals(fileName, name + PendingEnding, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string movedAside = name + MovedAsideEnding;
        return fileName.StartsWith(movedAside, StringComparison.OrdinalIgnoreCase)
            && fileName.AsSpan(movedAside.Length).IndexOfAnyExceptInRange('0', '9') < 0;
    }

    /// <inheritdoc />
    public void DeleteFile(string path)
    {
        File.Delete(path);
    }

    /// <inheritdoc />
    public bool DeleteEmptyDirectory(string path)
    {
        // Returns false instead of failing for a missing or non-empty folder, which is how
        // UninstallCore decides whether to try the parent.
        if (!Directory.Exists(path) || Directory.EnumerateFileSystemEntries(path).Any())
        {
            return false;
        }

        Directory.Delete(path);
        return true;
    }

    /// <inheritdoc />
    public SignInRegistration ReadRegistration()
    {
        using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? server = machine.OpenSubKey(SignInComponentSetup.ClassKey + @"\InprocServer32");
        // The default value of InprocServer32 holds the DLL path; a missing key, or a value that
        // is not a string, gives null.
        string? dllPath = server?.GetValue(string.Empty) as string;
        bool apartment = string.Equals(server?.GetValue("ThreadingModel") as string, "Apartment", StringComparison.OrdinalIgnoreCase);
        using RegistryKey? provider = machine.OpenSubKey(SignInComponentSetup.ProviderKey);
        // Complete needs a DLL path, the Apartment threading model ignoring case, and the provider
        // key; the filter key is not checked.
        return new SignInRegistration(dllPath, dllPath != null && apartment && provider != null);
    }

    /// <inheritdoc />
    /// <remarks>
    ///   The provider key is written last, because it is what makes the sign-in screen load the
    ///   class.
    /// </remarks>
    public void Register(string dllPath)
    {
        // A blank path is refused before any key is written, so a failed call leaves the registry
        // as it was.
        ArgumentException.ThrowIfNullOrWhiteSpace(dllPath);

        using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using (RegistryKey classKey = machine.CreateSubKey(SignInComponentSetup.ClassKey, writable: true))
        {
            classKey.SetValue(string.Empty, SignInComponentSetup.FriendlyName, RegistryValueKind.String);
            using RegistryKey server = classKey.CreateSubKey("InprocServer32", writable: true);
            server.SetValue(string.Empty, dllPath, RegistryValueKind.String);
            server.SetValue("ThreadingModel", "Apartment", RegistryValueKind.String);
        }

        using (RegistryKey filter = machine.CreateSubKey(SignInComponentSetup.FilterKey, writable: true))
        {
            filter.SetValue(string.Empty, SignInComponentSetup.FriendlyName, RegistryValueKind.String);
        }

        using RegistryKey provider = machine.CreateSubKey(SignInComponentSetup.ProviderKey, writable: true);
        provider.SetValue(string.Empty, SignInComponentSetup.FriendlyName, RegistryValueKind.String);
    }

    /// <inheritdoc />
    public bool Unregister()
    {
        using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        bool existed = false;
        // Filter and provider keys go before the class key, so the class registration is the last
        // to disappear.
        foreach (string key in new[] { SignInComponentSetup.FilterKey, SignInComponentSetup.ProviderKey, SignInComponentSetup.ClassKey })
        {
            using (RegistryKey? existing = machine.OpenSubKey(key))
            {
                // Existence is read before each delete because DeleteSubKeyTree with
                // throwOnMissingSubKey false gives no sign of whether anything was there.
                existed |= existing != null;
            }

            machine.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
        }

        return existed;
    }
}
