/*
 * Installs and removes the virtual camera component the way SignInComponentSetup does the sign-in
 * provider: the staged files are copied under Program Files first and registered second, and
 * removal unregisters before it deletes. From the Windows build on which the Media Foundation
 * virtual camera works, the media source is registered; below it, the DirectShow filter in both
 * its 64-bit and 32-bit builds is registered with the system's registrar. Every step goes through
 * ICameraComponentSystem, and every failure becomes one warning line.
 */
using Galnevia.Host.Platform.Camera;

namespace Galnevia.Host.Service.Windows;

/// <summary>
/// Puts the virtual camera of a client's camera on this PC, and takes it off again.
/// </summary>
public sealed class CameraComponentSetup
{
    /// <summary>The subfolder of the application directory that the build stages the component in.</summary>
    public const string SourceFolderName = "camera";

    /// <summary>The folder under the product's Program Files folder that the component is installed into.</summary>
    public const string InstallFolderName = "camera";

    /// <summary>The Media Foundation media source, as staged and as installed.</summary>
    public const string SourceFileName = "GalneviaCamera.dll";

    /// <summary>The folder under Program Files that the product's files share.</summary>
    private const string ProductFolderName = "Galnevia";

    /// <summary>The word used for this component in the lines it writes.</summary>
    private const string Label = "Camera component";

    private readonly ICameraComponentSystem _system;

    /// <param name="system">The operating-system boundary the whole class works through.</param>
    public CameraComponentSetup(ICameraComponentSystem system)
    {
        _system = system ?? throw new ArgumentNullException(nameof(system));
    }

    /// <summary>The setup over this machine.</summary>
    public static CameraComponentSetup ForThisMachine() => new(new WindowsCameraComponentSystem());

    /// <summary>The folder the component lives in once installed.</summary>
    public static string InstallDirectory(string programFilesDirectory) =>
        Path.Combine(programFilesDirectory, ProductFolderName, InstallFolderName);

    /// <summary>Whether this Windows takes the DirectShow filter instead of the media source.</summary>
    private bool UsesFilter => _system.WindowsBuild < DirectShowCamera.BelowBuild;

    /// <summary>The files this Windows needs, each with whether it is the 32-bit build.</summary>
    private IReadOnlyList<(string Name, bool Is32Bit)> Files => UsesFilter
        ? [(DirectShowCamera.FileName64, false), (DirectShowCamera.FileName32, true)]
        : [(SourceFileName, false)];

    /// <summary>Copies the component into place and registers it; failures are written as warnings.</summary>
    public void Install(string applicationDirectory, TextWriter output, TextWriter warnings)
    {
        try
        {
            InstallCore(applicationDirectory, output, warnings);
        }
        catch (Exception ex)
        {
            Warn(warnings, "could not be installed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Unregisters the component, removes its devices and then its files.</summary>
    public void Uninstall(TextWriter output, TextWriter warnings)
    {
        try
        {
            UninstallCore(output, warnings);
        }
        catch (Exception ex)
        {
            Warn(warnings, "could not be removed completely: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void InstallCore(string applicationDirectory, TextWriter output, TextWriter warnings)
    {
        var sourceDirectory = Path.Combine(applicationDirectory, SourceFolderName);
        var targetDirectory = InstallDirectory(_system.ProgramFilesDirectory);

        // Every staged file must be there before anything is copied: half a component registered
        // is a camera Windows fails to load.
        var missing = Files.Select(file => Path.Combine(sourceDirectory, file.Name)).Where(path => !_system.FileExists(path)).ToList();
        if (missing.Count > 0)
        {
            Warn(warnings, "'" + string.Join("', '", missing) + "' not found, so the host has no camera for a client's camera");
            return;
        }

        foreach (var (name, _) in Files)
        {
            var source = Path.Combine(sourceDirectory, name);
            var target = Path.Combine(targetDirectory, name);
            foreach (var leftover in _system.LeftoverFiles(target))
            {
                try
                {
                    _system.DeleteFile(leftover);
                }
                catch (Exception ex) when (IsExpected(ex))
                {
                    // A leftover still loaded is expected here; a later install or the removal takes it.
                }
            }

            if (_system.FileExists(target) && _system.SameContent(source, target))
            {
                continue;
            }

            var movedAside = _system.CopyFile(source, target);
            Say(output, "copied to " + target);
            if (movedAside is not null)
            {
                Say(output, "a program has the earlier file loaded and goes on using it until it is closed; it is kept as '" + movedAside + "'");
            }
        }

        if (UsesFilter)
        {
            foreach (var (name, is32Bit) in Files)
            {
                var code = _system.RunRegistrar(Path.Combine(targetDirectory, name), is32Bit, unregister: false);
                if (code != 0)
                {
                    Warn(warnings, $"the {(is32Bit ? "32-bit" : "64-bit")} camera filter could not be registered (regsvr32 ended with {code})");
                }
            }

            var filter = _system.InspectFilter();
            Say(output, (filter.IsUsable ? "camera filter registered (" : "camera filter not usable (") + filter.Detail + ")");
            return;
        }

        var path = Path.Combine(targetDirectory, SourceFileName);
        var registration = _system.InspectRegistration();
        if (registration.State == VirtualCameraRegistrationState.Registered
            && string.Equals(registration.DllPath, path, StringComparison.OrdinalIgnoreCase))
        {
            Say(output, "already registered at " + path);
        }
        else
        {
            var registered = _system.Register(path);
            if (registered.State == VirtualCameraRegistrationState.Registered)
            {
                Say(output, "registered at " + path);
            }
            else
            {
                Warn(warnings, "the camera could not be registered: " + registered.Detail);
            }
        }

        // Camera devices an earlier host left behind would show as a second camera.
        var cleanup = _system.RemoveCameraDevices();
        if (cleanup.Found > 0)
        {
            Say(output, $"{cleanup.Removed} of {cleanup.Found} stale camera devices removed");
        }

        foreach (var problem in cleanup.Problems)
        {
            Warn(warnings, problem);
        }
    }

    private void UninstallCore(TextWriter output, TextWriter warnings)
    {
        var targetDirectory = InstallDirectory(_system.ProgramFilesDirectory);

        Attempt(warnings, "the camera registration could not be removed", () =>
            Say(output, _system.Unregister() ? "registration removed" : "was not registered"));

        // The filter is unregistered by whichever build of Windows installed it: a PC updated
        // since still carries the filter of its older build.
        foreach (var (name, is32Bit) in new[] { (DirectShowCamera.FileName64, false), (DirectShowCamera.FileName32, true) })
        {
            var path = Path.Combine(targetDirectory, name);
            if (_system.FileExists(path))
            {
                Attempt(warnings, "the camera filter could not be unregistered", () => _system.RunRegistrar(path, is32Bit, unregister: true));
            }
        }

        Attempt(warnings, "the keys of the camera filter could not be removed", () =>
        {
            if (_system.DeleteFilterKeys())
            {
                Say(output, "camera filter keys removed");
            }
        });

        Attempt(warnings, "the camera devices could not be removed", () =>
        {
            var cleanup = _system.RemoveCameraDevices();
            if (cleanup.Found > 0)
            {
                Say(output, $"{cleanup.Removed} of {cleanup.Found} camera devices removed");
            }

            foreach (var problem in cleanup.Problems)
            {
                Warn(warnings, problem);
            }
        });

        var allRemoved = true;
        foreach (var name in new[] { SourceFileName, DirectShowCamera.FileName64, DirectShowCamera.FileName32 })
        {
            var path = Path.Combine(targetDirectory, name);
            var candidates = new List<string>();
            if (_system.FileExists(path))
            {
                candidates.Add(path);
            }

            try
            {
                candidates.AddRange(_system.LeftoverFiles(path));
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                allRemoved = false;
                Warn(warnings, "the files beside '" + path + "' could not be looked at: " + ex.Message);
            }

            foreach (var file in candidates)
            {
                try
                {
                    _system.DeleteFile(file);
                    Say(output, "removed " + file);
                }
                catch (Exception ex) when (IsExpected(ex))
                {
                    allRemoved = false;
                    Warn(warnings, $"'{file}' could not be removed: {ex.Message}. If a program has the camera open, delete it once it is closed");
                }
            }
        }

        Attempt(warnings, "the folder '" + targetDirectory + "' could not be removed", () =>
        {
            if (allRemoved && _system.DeleteEmptyDirectory(targetDirectory))
            {
                _system.DeleteEmptyDirectory(Path.GetDirectoryName(targetDirectory)!);
            }
        });
    }

    private static void Attempt(TextWriter warnings, string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            Warn(warnings, what + ": " + ex.Message);
        }
    }

    /// <summary>The operating-system failures that become warnings; others reach the outer handler.</summary>
    private static bool IsExpected(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException;

    private static void Say(TextWriter output, string text) => output.WriteLine(Label + ": " + text);

    private static void Warn(TextWriter warnings, string text) =>
        warnings.WriteLine("Warning: " + Label.ToLowerInvariant() + ": " + text);
}
