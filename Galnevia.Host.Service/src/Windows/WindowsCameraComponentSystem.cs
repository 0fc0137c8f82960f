/*
 * Puts camera component files into place and removes them, delegates registration, inspection and
 * device cleanup to other camera types, runs the system registrar as a separate process, and
 * deletes the filter's registry keys. A copy runs from CopyFile through PutInPlace to MoveAside.
 * The source is first written to a pending copy beside the destination. That copy then replaces
 * the destination in one move, or, if the destination is held, after the destination has been
 * moved aside under a numbered ending. Every move goes through the injected move action.
 * LeftoverFiles reports the pending and moved-aside copies that this leaves behind.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using Galnevia.Host.Platform.Camera;
using Microsoft.Win32;

namespace Galnevia.Host.Service.Windows;

public sealed class WindowsCameraComponentSystem : ICameraComponentSystem
{
    /// <summary>
    /// Ending of a file whose path a process holds. The file is moved here,
    /// never deleted nor truncated, so whoever holds it keeps exactly what it had.
    /// </summary>
    internal const string MovedAsideEnding = ".old";

    /// <summary>Ending of a complete copy that is moved into place in one step.</summary>
    internal const string PendingEnding = ".new";
    /// <summary>
    /// Caps the move-aside names tried at ".old" followed by ".old1" through ".old99"; when all
    /// hundred exist, MoveAside throws.
    /// </summary>
    private const int MaxMovedAside = 100;

    /// <summary>
    /// Receives the source path, the destination path and an overwrite flag. The public constructor
    /// passes File.Move; the internal constructor accepts any other action.
    /// </summary>
    private readonly Action<string, string, bool> _move;

    public WindowsCameraComponentSystem()
        : this((from, to, overwrite) => File.Move(from, to, overwrite)) { }

    internal WindowsCameraComponentSystem(Action<string, string, bool> move)
    {
        _move = move ?? throw new ArgumentNullException(nameof(move));
    }

    public string ProgramFilesDirectory =>
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    public bool FileExists(string path) => File.Exists(path);

    public bool SameContent(string firstPath, string secondPath)
    {
        var first = new FileInfo(firstPath);
        var second = new FileInfo(secondPath);
        // Files of different lengths are rejected without being read; otherwise both files are
        // read whole into memory and compared byte by byte.
        return first.Length == second.Length
               && File.ReadAllBytes(firstPath).AsSpan().SequenceEqual(File.ReadAllBytes(secondPath));
    }

    /// <summary>
    /// The new file is written beside the destination and then moved into
    /// place. A destination that a process holds is first moved aside; its
    /// new path is returned, or null when nothing had to be moved aside.
    /// </summary>
    public string? CopyFile(string sourcePath, string destinationPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

        // For a destination of "cam.dll" this gives "cam.dll.new"; a pending copy left by an
        // earlier run is overwritten.
        var pending = destinationPath + PendingEnding;
        File.Copy(sourcePath, pending, overwrite: true);
        try
        {
            return PutInPlace(pending, destinationPath);
        }
        catch
        {
            // Deletes the pending copy on any failure, ignoring errors from that cleanup, then
            // rethrows the original exception unchanged.
            DeleteQuietly(pending);
            throw;
        }
    }

    public IReadOnlyList<string> LeftoverFiles(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(directory))
        {
            return [];
        }

        var name = Path.GetFileName(path);
        var leftovers = new List<string>();
        // The "name.*" pattern only narrows the candidates, and IsLeftoverName decides. Ordinal
        // sorting ignoring case gives, for example, cam.dll.new, cam.dll.old, cam.dll.old1,
        // cam.dll.old10, cam.dll.old2.
        leftovers.AddRange(Directory.EnumerateFiles(directory, $"{name}.*")
            .Where(file => IsLeftoverName(Path.GetFileName(file), name))
            .Order(StringComparer.OrdinalIgnoreCase));

        return leftovers.AsReadOnly();
    }

    private static bool IsLeftoverName(string fileName, string name)
    {
        if (string.Equals(fileName, name + PendingEnding, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var aside = name + MovedAsideEnding;
        // Accepts the move-aside ending followed only by digits, or by nothing. For name
        // "cam.dll", "cam.dll.old" and "cam.dll.old12" match, but "cam.dll.old.bak" does not,
        // because '.' lies outside '0'–'9'.
        return fileName.StartsWith(aside, StringComparison.OrdinalIgnoreCase)
               && fileName.AsSpan(aside.Length).IndexOfAnyExceptInRange('0', '9') < 0;
    }

    private string? PutInPlace(string pending, string destinationPath)
    {
        try
        {
            // Overwriting fails while a process holds the destination.
            _move(pending, destinationPath, true);
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Moving aside only helps a destination that exists.
            if (!File.Exists(destinationPath))
            {
                // A missing destination means the failure has another cause, so the original error
                // propagates as it is.
                throw;
            }

            string movedAside;
            try
            {
                movedAside = MoveAside(destinationPath);
            }
            catch (Exception both) when (both is IOException or UnauthorizedAccessException)
            {
                // A busy file keeps its name. The busy-file error is the one
                // the caller handles; never replace it with the move-aside one.
                ExceptionDispatchInfo.Throw(error);
                // Never reached, because ExceptionDispatchInfo.Throw rethrows the first error with
                // its original stack trace.
                throw;
            }

            try
            {
                // Overwrite is off because the destination path was just vacated, so a file that
                // appears there in the meantime makes this move fail instead of being replaced.
                _move(pending, destinationPath, false);
            }
            catch
            {
                // Puts the moved-aside file back under its original name, so a failed replacement
                // leaves the destination as it was before the call.
                _move(movedAside, destinationPath, false);
                throw;
            }

            return movedAside;
        }
    }

    // Takes the first free move-aside name, so files moved aside earlier and
    // still held by a process stay where they are.
    private string MoveAside(string path)
    {
        for (var index = 0; index < MaxMovedAside; index++)
        {
            // Index 0 yields "cam.dll.old"; later indexes append the number, giving
            // "cam.dll.old1", "cam.dll.old2" and so on.
            var candidate = path + MovedAsideEnding
                                 + (index == 0 ? string.Empty : index.ToString(CultureInfo.InvariantCulture));
            if (!File.Exists(candidate))
            {
                // Moves without overwrite, so an existing file is never replaced; if a file with
                // this name appears after the existence check, the move throws.
                _move(path, candidate, false);
                return candidate;
            }
        }

        throw new IOException(
            $"{MaxMovedAside} files that a process holds are in the way beside '{path}'");
    }

    // A leftover copy beside the destination is harmless: it is reported
    // through LeftoverFiles.
    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void DeleteFile(string path) => File.Delete(path);

    public bool DeleteEmptyDirectory(string path)
    {
        // Returns false without touching anything when the directory is missing or still holds any
        // file or subdirectory.
        if (!Directory.Exists(path) || Directory.EnumerateFileSystemEntries(path).Any())
        {
            return false;
        }

        Directory.Delete(path);
        return true;
    }

    public VirtualCameraRegistrationReport InspectRegistration() =>
        VirtualCameraRegistration.Inspect();

    public VirtualCameraRegistrationReport Register(string dllPath) =>
        VirtualCameraRegistration.Register(dllPath);

    public bool Unregister() => VirtualCameraRegistration.Unregister();

    public CameraCleanupReport RemoveCameraDevices() => VirtualCameraCleanup.RemoveStale(null);

    public int WindowsBuild => Environment.OSVersion.Version.Build;

    public DirectShowRegistrationReport InspectFilter() => DirectShowCamera.Inspect();

    /// <summary>
    /// Runs the system's own regsvr32, so no filter code runs inside this
    /// process. A process that does not exit within a minute is killed and
    /// reported as failed.
    /// </summary>
    public int RunRegistrar(string dllPath, bool is32Bit, bool unregister)
    {
        // Takes regsvr32 from the Windows directory by full path: SysWOW64 for a 32-bit DLL,
        // System32 otherwise.
        var self = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            is32Bit ? "SysWOW64" : "System32",
            "regsvr32.exe");
        var startInfo = new ProcessStartInfo(self) { UseShellExecute = false, CreateNoWindow = true };
        // "/s" suppresses dialogs and "/u" unregisters. ArgumentList quotes each item separately,
        // so a DLL path containing spaces arrives as a single argument.
        startInfo.ArgumentList.Add("/s");
        if (unregister)
        {
            startInfo.ArgumentList.Add("/u");
        }

        startInfo.ArgumentList.Add(dllPath);

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            // Start failures and timeouts both return -1, so the caller cannot tell them apart
            // from a registrar that itself exited with -1.
            return -1;
        }

        if (!process.WaitForExit(TimeSpan.FromSeconds(60)))
        {
            process.Kill();
            return -1;
        }

        // The registrar's exit code is passed through unchanged.
        return process.ExitCode;
    }

    /// <summary>
    /// Removes the filter's instance key under the video input category and
    /// the filter's class key, in both registry views. Returns whether
    /// anything was removed.
    /// </summary>
    public bool DeleteFilterKeys()
    {
        var removedAny = false;
        // Formats the category GUID as braced and uppercase text to build the registry path below
        // it.
        var clsid = Galnevia.Host.Platform.Camera.DirectShowCamera.VideoInputCategory.ToString("B").ToUpperInvariant();
        // 32-bit and 64-bit registrations live in separate registry views, so each view is checked
        // and cleaned on its own.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

            using (var instances = hive.OpenSubKey("SOFTWARE\\Classes\\CLSID\\" + clsid + "\\Instance", writable: true))
            using (var instance = instances?.OpenSubKey(Galnevia.Host.Platform.Camera.DirectShowCamera.FilterClassIdText))
            {
                if (instance is not null)
                {
                    instance.Dispose();
                    instances!.DeleteSubKeyTree(Galnevia.Host.Platform.Camera.DirectShowCamera.FilterClassIdText, throwOnMissingSubKey: false);
                    removedAny = true;
                }
            }

            // The filter's own class key is removed in the same way, through a writable CLSID
            // parent.
            using var classes = hive.OpenSubKey("SOFTWARE\\Classes\\CLSID", writable: true);
            using var filter = classes?.OpenSubKey(Galnevia.Host.Platform.Camera.DirectShowCamera.FilterClassIdText);
            if (filter is not null)
            {
                filter.Dispose();
                classes!.DeleteSubKeyTree(Galnevia.Host.Platform.Camera.DirectShowCamera.FilterClassIdText, throwOnMissingSubKey: false);
                removedAny = true;
            }
        }

        return removedAny;
    }
}
