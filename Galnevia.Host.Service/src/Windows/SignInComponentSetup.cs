/*
 * Installs and removes a sign-in component. A DLL staged beside the service is copied under
 * Program Files and then registered under three HKEY_LOCAL_MACHINE keys derived from one fixed
 * class identifier, and uninstall removes the registration before the file. All file and registry
 * work goes through the ISignInComponentSystem handed to the constructor, so the instance holds no
 * other state and can be reused. Install and Uninstall each wrap a Core method: failures that
 * IsExpected accepts are turned into warnings at the step where they happen, and anything else
 * reaches the outer catch, which warns with the exception's type name.
 */
using System;
using System.IO;

namespace Galnevia.Host.Service.Windows;

/// <summary>
///   The machine's fixed identity and the inspection, placement, and removal of the sign-in
///   component, together without touching the operating system.
/// </summary>
/// <remarks>
///   <para>
///     Everything the operating system does is reached through the boundary this class is
///     handed, and nothing here restarts anything.
///   </para>
///   <para>
///     Everything that goes wrong is warned about and reported as success, because a failed install
///     that rolled back would be an install that never happened and a host that is never asked to
///     finish it. A warning is an operator's notice rather than a crash.
///   </para>
///   <para>
///     The component runs inside the sign-in screen itself and stays loaded there. When its bytes
///     change between installs the old file is nonetheless moved out of the way rather than
///     refused, because refusing would turn every upgrade of a PC whose sign-in screen has it
///     loaded into an upgrade that never happens. The file that used to be there stays on disk,
///     beside the one that is now in place, until the next install or uninstall takes it away.
///   </para>
/// </remarks>
public sealed class SignInComponentSetup
{
    /// <summary>
    ///   The subfolder of the application directory that the build stages the component in.
    /// </summary>
    public const string SourceFolderName = "signin";

    /// <summary>
    ///   The folder under the product's Program Files folder that the component is installed into.
    /// </summary>
    public const string InstallFolderName = "signin-provider";

    /// <summary>
    ///   The component's file name, both as it is staged beside the service and as it is installed.
    /// </summary>
    public const string FileName = "GalneviaSignInProvider.dll";

    /// <summary>
    ///   The friendly name written as the component's value in the registry.
    /// </summary>
    /// <remarks>
    ///   In the CLSID key this is what tools that list COM servers show for the GUID; the same
    ///   value is written to the provider and filter keys. Text rather than a resource
    ///   identifier, because the service has no resource DLL to point into.
    /// </remarks>
    public const string FriendlyName = "Galnevia Sign-In Provider";

    /// <summary>
    ///   The folder under Program Files that the product's files share.
    /// </summary>
    private const string ProductFolderName = "Galnevia";

    /// <summary>
    ///   The word used for this component in warnings.
    /// </summary>
    private const string Label = "Sign-in component";

    /// <summary>
    ///   The product's one and only sign-in component, shared with the native component's build
    ///   so that rebuilding does not register a second GUID.
    /// </summary>
    public static readonly Guid ClassId = new("7C6F2A1E-4B3D-4E8A-9F21-2E7A5B9C1D40");

    /// <summary>
    ///   The operating-system boundary the setup works through.
    /// </summary>
    private readonly ISignInComponentSystem _system;

    /// <summary>
    ///   Initializes a new instance of the <see cref="SignInComponentSetup"/> class.
    /// </summary>
    /// <param name="system">The operating-system boundary the whole class works through.</param>
    public SignInComponentSetup(ISignInComponentSystem system)
    {
        // A null boundary is refused here because every later method calls it without a check.
        _system = system ?? throw new ArgumentNullException(nameof(system));
    }

    /// <summary>
    ///   The class identifier as the registry spells it: braces, uppercase hexadecimal, hyphens.
    /// </summary>
    public static string ClassIdText
    {
        get
        {
            // Format B gives the GUID with braces and hyphens, and upper-casing makes any
            // hexadecimal letters capitals; every registry key this class and the boundary use
            // ends in this same text, so the three keys always agree.
            return ClassId.ToString("B").ToUpperInvariant();
        }
    }

    /// <summary>
    ///   The key under HKEY_LOCAL_MACHINE where the class is registered.
    /// </summary>
    public static string ClassKey
    {
        get
        {
            // Register writes the friendly name as this key's default value and an InprocServer32
            // subkey naming the DLL; ReadRegistration reads the DLL path back from that subkey.
            return @"SOFTWARE\Classes\CLSID\" + ClassIdText;
        }
    }

    /// <summary>
    ///   The key under HKEY_LOCAL_MACHINE where the sign-in interface asks for its providers.
    /// </summary>
    public static string ProviderKey
    {
        get
        {
            // ReadRegistration counts a registration as complete only when this key exists, and
            // Register writes it after the other two.
            return @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\" + ClassIdText;
        }
    }

    /// <summary>
    ///   The key under HKEY_LOCAL_MACHINE where the sign-in interface looks for provider filters.
    /// </summary>
    public static string FilterKey
    {
        get
        {
            // Register writes this key between the class key and the provider key, and Unregister
            // deletes it first; ReadRegistration does not look at it.
            return @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters\" + ClassIdText;
        }
    }

    /// <summary>
    ///   An instance that works through the real operating system on this machine.
    /// </summary>
    /// <returns>The setup.</returns>
    public static SignInComponentSetup ForThisMachine()
    {
        // Pairs the setup with WindowsSignInComponentSystem; the public constructor accepts any
        // other ISignInComponentSystem instead.
        return new SignInComponentSetup(new WindowsSignInComponentSystem());
    }

    /// <summary>
    ///   The component as it is staged beside the service.
    /// </summary>
    /// <param name="applicationDirectory">The directory the service runs from.</param>
    /// <returns>The staged file's full path.</returns>
    public static string SourcePath(string applicationDirectory)
    {
        // For example, an application directory C:\App gives C:\App\signin followed by the
        // component's file name.
        return Path.Combine(applicationDirectory, SourceFolderName, FileName);
    }

    /// <summary>
    ///   The folder the component lives in once installed.
    /// </summary>
    /// <param name="programFilesDirectory">The machine's Program Files directory.</param>
    /// <returns>The folder's full path.</returns>
    public static string InstallDirectory(string programFilesDirectory)
    {
        // The result is the install folder inside the product folder; UninstallCore deletes this
        // folder and then its parent, in that order, and each only when it is empty.
        return Path.Combine(programFilesDirectory, ProductFolderName, InstallFolderName);
    }

    /// <summary>
    ///   The component as it lives once installed: the file the registry points at.
    /// </summary>
    /// <param name="programFilesDirectory">The machine's Program Files directory.</param>
    /// <returns>The file's full path.</returns>
    public static string InstalledPath(string programFilesDirectory)
    {
        // This full path is both the copy's destination and the value the registration must name
        // for InstallCore to skip registering.
        return Path.Combine(InstallDirectory(programFilesDirectory), FileName);
    }

    /// <summary>
    ///   Copies the component into place and registers it.
    /// </summary>
    /// <remarks>
    ///   Copying happens first; registration comes second because a provider the registry names
    ///   before its file exists is one the sign-in screen fails to load. The copy is skipped when
    ///   the file there already has the staged file's bytes, and the registration is skipped when
    ///   it is complete and already names the installed file. A file whose bytes differ and that
    ///   is held open is moved aside so that the new one can take its place.
    /// </remarks>
    /// <param name="applicationDirectory">The directory the service runs from.</param>
    /// <param name="output">Where the console reports what was done.</param>
    /// <param name="warnings">Where problems are reported.</param>
    public void Install(string applicationDirectory, TextWriter output, TextWriter warnings)
    {
        try
        {
            // Any exception InstallCore lets through, including kinds IsExpected does not accept,
            // ends here as one warning that names its type, and the install returns without
            // throwing.
            InstallCore(applicationDirectory, output, warnings);
        }
        catch (Exception ex)
        {
            Warn(warnings, "could not be installed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    ///   Removes the registration and then the file the registration pointed at.
    /// </summary>
    /// <remarks>
    ///   The registration goes first and the file second, because the reverse order leaves a
    ///   window in which the registry names a provider whose DLL is gone. One kind of failure
    ///   remains worth spelling out: Windows keeps a DLL that a process has loaded locked even
    ///   after its key has been deleted, so the file may only go once nothing has it loaded.
    /// </remarks>
    /// <param name="output">Where the console reports what was done.</param>
    /// <param name="warnings">Where problems are reported.</param>
    public void Uninstall(TextWriter output, TextWriter warnings)
    {
        try
        {
            // As with Install, an exception UninstallCore does not handle is reported once with
            // its type name, and the removal steps after it are not attempted.
            UninstallCore(output, warnings);
        }
        catch (Exception ex)
        {
            Warn(warnings, "could not be removed completely: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    ///   Performs the installation, letting the wrapper catch what goes wrong.
    /// </summary>
    /// <param name="applicationDirectory">The directory the service runs from.</param>
    /// <param name="output">Where the console reports what was done.</param>
    /// <param name="warnings">Where problems are reported.</param>
    private void InstallCore(string applicationDirectory, TextWriter output, TextWriter warnings)
    {
        string source = SourcePath(applicationDirectory);
        // The target comes from the boundary's Program Files folder, not from the application
        // directory, so UninstallCore, which has no application directory, computes the same path.
        string target = InstalledPath(_system.ProgramFilesDirectory);

        // Without the file there is nothing to register, and registering a file that is not there
        // would make Windows try to load it.
        if (!_system.FileExists(source))
        {
            // Returning here comes before leftover cleanup, copying and registration, so whatever
            // an earlier install placed stays untouched and keeps being used.
            Warn(warnings, "the sign-in provider '" + source + "' was not found, so the host cannot sign in to Windows for a client: "
                + "build native\\galnevia-signin\\build.ps1 and publish the host again");
            return;
        }

        // Files an earlier install set aside are cleared first, quietly, because one that is still
        // loaded is expected and harmless here.
        RemoveLeftovers(target, output, null);

        // The copy is skipped only when the target exists and SameContent reports equal bytes; a
        // missing target short-circuits, so SameContent is never asked about a file that is not
        // there.
        if (!_system.FileExists(target) || !_system.SameContent(source, target))
        {
            // A failed copy ends the install before registration, so the registry is never pointed
            // at a file that did not arrive; Copy has already warned.
            if (!Copy(source, target, output, warnings))
            {
                return;
            }
        }

        // A registration that could not be read comes back null and is treated like an absent one,
        // so Register below runs and writes every key again.
        SignInRegistration? registration = Inspect(warnings);

        // Already pointing at the file there is the whole of the work.
        if (registration != null && registration.IsComplete && Same(registration.DllPath, target))
        {
            // Reached only when the registration is complete and its DLL path equals the target
            // ignoring case; a stored path that differs from the target only in capitals still
            // counts as already registered.
            Say(output, "already registered at " + target);
            return;
        }

        try
        {
            // Register writes every key even when some exist already, so an incomplete
            // registration, or one naming another file, is replaced in place.
            _system.Register(target);
            Say(output, "registered at " + target);
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // A registration failure leaves the copied DLL in place, so a later install finds
            // equal bytes, skips the copy and only retries the registration.
            Warn(warnings, "the sign-in provider could not be registered: " + ex.Message);
        }
    }

    /// <summary>
    ///   Places the staged file where the registration will name it, reporting rather than
    ///   throwing what foreseeable operating-system failures produce.
    /// </summary>
    /// <remarks>
    ///   The installed file may be held by the sign-in screen. The copy then moves the held file
    ///   aside and reports where it went, and the operator is told that the earlier provider stays
    ///   in use until it is closed.
    /// </remarks>
    /// <param name="source">The staged file.</param>
    /// <param name="target">The installed file.</param>
    /// <param name="output">Where the console reports what was done.</param>
    /// <param name="warnings">Where problems are reported.</param>
    /// <returns><see langword="true"/> when the file is in place; otherwise <see langword="false"/>.</returns>
    private bool Copy(string source, string target, TextWriter output, TextWriter warnings)
    {
        try
        {
            // CopyFile gives null when the target was replaced directly, or the new name of the
            // held earlier file, which is reported so the operator knows that file is still on
            // disk.
            string? availability = _system.CopyFile(source, target);
            Say(output, "sign-in provider copied to " + target);
            if (availability != null)
            {
                Say(output, "the sign-in screen has the earlier provider loaded and goes on using it until it is closed; "
                    + "the file is kept as '" + availability + "' and removed by a later install or uninstall");
            }

            return true;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // Only failures IsExpected accepts are reported here; any other exception passes
            // through InstallCore to Install's outer catch.
            Warn(
                warnings,
                $"the sign-in provider could not be copied to '{target}': {ex.Message}. The earlier one, if there is one, stays in use; run install again");
            return false;
        }
    }

    /// <summary>
    ///   Removes the files a move set aside for a occupant it could not dismiss, reporting rather
    ///   than throwing.
    /// </summary>
    /// <remarks>
    ///   An omitted <paramref name="warnings"/> suppresses every warning, both for a folder that
    ///   cannot be looked at and for a file that will not delete.
    /// </remarks>
    /// <param name="target">The installed file.</param>
    /// <param name="output">Where the console reports what was done.</param>
    /// <param name="warnings">Where problems worth keeping are reported, or <see langword="null"/>.</param>
    /// <returns><see langword="true"/> when nothing of that kind was left beside it.</returns>
    private bool RemoveLeftovers(string target, TextWriter output, TextWriter? warnings)
    {
        IReadOnlyList<string> leftovers;
        try
        {
            // Listing the folder can fail on its own, for example when access is refused; that
            // outcome is handled separately from failures to delete single files.
            leftovers = _system.LeftoverFiles(target);
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // Warnings are null only for the quiet call from InstallCore, where a leftover that is
            // still held is expected.
            if (warnings != null)
            {
                Warn(warnings, "the files beside '" + target + "' could not be looked at: " + ex.Message);
            }
            // False here tells UninstallCore that something may remain, so it keeps the folder.
            return false;
        }

        // Starts true so an empty list, the usual case, reports nothing left; each failed delete
        // clears it without ending the loop, so the remaining leftovers are still tried.
        bool removedAll = true;
        foreach (string leftover in leftovers)
        {
            try
            {
                _system.DeleteFile(leftover);
                // Progress is written even when warnings is null, so the quiet call from
                // InstallCore still reports which leftovers went.
                Say(output, "leftover file removed: " + leftover);
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                removedAll = false;
                if (warnings != null)
                {
                    Warn(
                        warnings,
                        $"the leftover file '{leftover}' could not be removed: {ex.Message}. If the sign-in screen has it loaded, delete it when somebody is signed in at the PC");
                }
            }
        }

        return removedAll;
    }

    /// <summary>
    ///   Performs the uninstallation, letting the wrapper catch what goes wrong.
    /// </summary>
    /// <param name="output">Where the console reports what was done.</param>
    /// <param name="warnings">Where problems are reported.</param>
    private void UninstallCore(TextWriter output, TextWriter warnings)
    {
        // The file removed is the computed install path; the DLL path stored in the registration
        // is not read during uninstall.
        string target = InstalledPath(_system.ProgramFilesDirectory);

        try
        {
            // Unregister's result only picks the message: keys that were already absent are
            // reported as not registered, not as a problem.
            Say(output, _system.Unregister() ? "registration removed" : "was not registered");
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // A failed unregister does not stop the file steps below; they run either way.
            Warn(warnings, "the registration could not be removed: " + ex.Message);
        }

        // The parent of the install path is the component's own folder; the null-forgiving
        // operator relies on that path always having a parent directory.
        string directory = Path.GetDirectoryName(target)!;
        // Stays true when no file was there to delete, so a missing file does not keep the folder
        // from being removed.
        bool fileRemoved = true;

        try
        {
            // A missing file is not an error: nothing is deleted and nothing is reported.
            if (_system.FileExists(target))
            {
                _system.DeleteFile(target);
                Say(output, "sign-in provider removed from " + directory);
            }
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            fileRemoved = false;
            Warn(warnings, $"the sign-in provider could not be removed from '{directory}': {ex.Message}. If the sign-in screen has it loaded, delete it when somebody is signed in at the PC");
        }

        // The files set aside by earlier installs have to go too before the folder can.
        fileRemoved &= RemoveLeftovers(target, output, warnings);

        try
        {
            // The folder is tried only when the installed file and every leftover are gone;
            // DeleteEmptyDirectory returns false when anything else remains, and the product
            // folder is then left alone too.
            if (fileRemoved && _system.DeleteEmptyDirectory(directory))
            {
                // The product folder goes only when nothing else is left in it.
                _system.DeleteEmptyDirectory(Path.GetDirectoryName(directory)!);
            }
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            Warn(warnings, "the folder '" + directory + "' could not be removed: " + ex.Message);
        }
    }

    /// <summary>
    ///   Reads the registration, converting a refusal or a failure to a warning.
    /// </summary>
    /// <param name="warnings">Where the problem is reported.</param>
    /// <returns>The registration, or <see langword="null"/> when it could not be read.</returns>
    private SignInRegistration? Inspect(TextWriter warnings)
    {
        try
        {
            // A registry with no registration yields a record with a null path and IsComplete
            // false, not null; null from this method means only that the read failed.
            return _system.ReadRegistration();
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            Warn(warnings, "the registration cannot be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    ///   Compares two paths the way the filesystem compares them.
    /// </summary>
    /// <param name="first">One path.</param>
    /// <param name="second">The other.</param>
    /// <returns><see langword="true"/> when they name the same file.</returns>
    private static bool Same(string? first, string second)
    {
        // Windows file names are compared without regard to case, so an ordinal case-insensitive
        // comparison is used; a null first path never equals the target, so a missing registration
        // is never taken as a match.
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    ///   Separates the failures worth turning into plain warnings from the ones left to the outer
    ///   handler.
    /// </summary>
    /// <remarks>
    ///   The operating-system problems -- a registry view that refuses, a file that is locked, a
    ///   path on a device that has gone away -- are anticipated and named to the operator. Anything
    ///   else reaches the outer handler, whose warning names the exception's type so that a broken
    ///   build does not look like a sign-in problem.
    /// </remarks>
    /// <param name="ex">The failure.</param>
    /// <returns><see langword="true"/> for the anticipated operating-system failures.</returns>
    private static bool IsExpected(Exception ex)
    {
        // Besides file and security failures, ArgumentException and InvalidOperationException are
        // accepted, so a malformed path or a state error from the boundary becomes a warning for
        // that step instead of ending the whole operation.
        return ex
            is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException;
    }

    /// <summary>
    ///   Writes one progress line to the standard output, preceded by what it concerns.
    /// </summary>
    /// <param name="output">The standard output.</param>
    /// <param name="text">The line.</param>
    private static void Say(TextWriter output, string text)
    {
        // Each progress line starts with the label, for example "Sign-in component: registered at
        // " followed by the path.
        output.WriteLine(Label + ": " + text);
    }

    /// <summary>
    ///   Writes one warning to the standard error stream, preceded by what it concerns.
    /// </summary>
    /// <param name="warnings">The standard error stream.</param>
    /// <param name="text">The warning.</param>
    private static void Warn(TextWriter warnings, string text)
    {
        // Warnings start with "Warning: sign-in component: ", the label in lower case, so they can
        // be told apart from progress lines when both streams reach one console.
        warnings.WriteLine("Warning: " + Label.ToLowerInvariant() + ": " + text);
    }
}
