/*
 * Runs the start-up steps of an update around the per-user copy. Decide only computes which of
 * this file, the copy and the installed file should run. TryInstall writes the chosen source over
 * the copy, and TryHandOver starts the copy with a hand-over signal and waits for its window.
 * RemoveWhatWasSetAside clears leftover files. The last three touch the disk or processes, and
 * they report IO and start failures through log and a false result rather than by throwing.
 */
using System.Diagnostics;
using Galnevia.Updates;

namespace Galnevia.Client.Updates;

/// <summary>What a start of this file is to do, decided in one place so the rule can be tested on its own.</summary>
internal sealed record BootstrapDecision(BootstrapKind Kind, string? Source, string Why);

/// <summary>Puts a new Galnevia in place, hands over, and clears away what an update had set aside.</summary>
internal static class Bootstrap
{
    /// <summary>
    /// How long a hand-over waits for the copy it starts to show its window. Past it, that copy is left to start by
    /// itself.
    /// </summary>
    public static readonly TimeSpan HandoverWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// What a start of this file does: runs here when it was handed over, when it is the copy, or when its own
    /// version is unknown; hands over when the copy is the newest; otherwise makes the newest file the copy and
    /// hands over to it.
    /// </summary>
    /// <remarks>
    /// The newest of the three files wins. On a tie the copy wins over this file, and this file over the installed
    /// one, so nothing is copied again and there is no loop.
    /// </remarks>
    public static BootstrapDecision Decide(
        string? selfPath, BuildVersion? selfVersion,
        string copyPath, BuildVersion? copyVersion,
        string? installedPath, BuildVersion? installedVersion,
        bool handedOver)
    {
        // Both paths must be given even though selfPath is nullable: a null, empty or blank value
        // throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(selfPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(copyPath);

        // A hand-over is checked first, so a handed-over start always runs here, even when it is
        // not the copy.
        if (handedOver)
        {
            return new(BootstrapKind.RunHere, null, "started by another copy");
        }

        if (AppCopy.SamePath(selfPath, copyPath))
        {
            return new(BootstrapKind.RunHere, null, "this is the copy");
        }

        if (selfVersion == null)
        {
            return new(BootstrapKind.RunHere, null, "the version of this file is unknown");
        }

        // Example: with self 1.2, copy 1.2 and installed 1.3, the tie goes to the copy and then
        // 1.3 beats it, so the installed file becomes the copy. With self 1.3, copy 1.2 and
        // installed 1.3, self stays, because the installed file must be strictly newer.
        var winner = selfPath;
        var winnerVersion = selfVersion;
        // A null copy version, as when there is no copy, never wins.
        if (copyVersion != null && copyVersion.CompareTo(winnerVersion) >= 0)
        {
            winner = copyPath;
            winnerVersion = copyVersion;
        }

        if (installedPath != null && installedVersion != null && installedVersion.CompareTo(winnerVersion) > 0)
        {
            winner = installedPath;
            winnerVersion = installedVersion;
        }

        // Example: with self 1.2 and copy 1.3, the copy wins and is handed over to without copying
        // anything.
        if (AppCopy.SamePath(winner, copyPath))
        {
            return new(BootstrapKind.HandOver, null,
                $"the copy ({winnerVersion.Short}) is as new as this file ({selfVersion.Short}) or newer");
        }

        var winnerName = AppCopy.SamePath(winner, selfPath) ? "this file" : "the installed file";
        var copyPhrase = copyVersion == null ? "there is no copy" : "the copy is " + copyVersion.Short;

        // Only this kind carries a source: the file that is to replace the copy.
        return new(BootstrapKind.CopyThenHandOver, winner,
            $"{winnerName} ({winnerVersion.Short}) becomes the copy: {copyPhrase}");
    }

    /// <summary>
    /// Puts <paramref name="source"/> at <paramref name="copyPath"/>, as a copy to a new name and a move over the old,
    /// so the copy is never a half-written file.
    /// </summary>
    /// <remarks>
    /// False when a copy that is running already has the file, or when the copy cannot be written.
    /// <paramref name="log"/> is called with the reason.
    /// </remarks>
    public static bool TryInstall(string source, string copyPath, Action<string> log)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(copyPath);
        ArgumentNullException.ThrowIfNull(log);

        // Checked before any write: a copy that is open elsewhere is left untouched, and false is
        // returned.
        if (File.Exists(copyPath) && AppCopy.IsRunning(copyPath))
        {
            log($"the copy '{copyPath}' runs in another window; it is left as it is");
            return false;
        }

        // For Galnevia.exe the staged file is Galnevia.exe.new, one of the names
        // RemoveWhatWasSetAside clears if it is ever left behind.
        var staged = copyPath + ".new";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(copyPath)!);
            File.Copy(source, staged, overwrite: true);
            // The move replaces the copy in one step, so only the staged file can ever be
            // incomplete.
            File.Move(staged, copyPath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"the copy could not be made from '{source}': {ex.Message}");
            // The staged file is deleted on failure; an error while deleting it is ignored.
            try { File.Delete(staged); } catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <summary>
    /// Starts <paramref name="copyPath"/> with <paramref name="args"/> and tells it it was handed over, so it runs
    /// those windows and does not hand over again. False when it cannot be started.
    /// </summary>
    /// <remarks>
    /// Waits up to <see cref="HandoverWait"/> for the started copy to show its window; false as well when it ends at
    /// once with a failure code.
    /// </remarks>
    public static bool TryHandOver(string copyPath, IReadOnlyList<string> args, Action<string> log)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(copyPath);
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(log);

        var start = new ProcessStartInfo(copyPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(copyPath) ?? string.Empty,
        };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        // Set on the started process's environment only; this process's own environment is
        // unchanged.
        start.Environment[AppCopy.HandedOverVariable] = "1";

        using var handedOver = HandoverSignal.Create();
        handedOver.PassTo(start);

        try
        {
            using var process = Process.Start(start);
            if (process == null)
            {
                log($"'{copyPath}' did not start");
                return false;
            }

            log($"handed over to '{copyPath}' (process {process.Id})");
            SingleWindows.LetComeForward(process.Id);

            // Ended with exit code 0 matches no case and counts as success, as Shown and
            // StillStarting do. Only Ended with a non-zero code returns false, so these windows go
            // on.
            switch (handedOver.WaitFor(process, HandoverWait))
            {
                case WindowHandover.Shown:
                    // Once the new copy shows its window, this copy's splash is hidden.
                    Galnevia.Client.UI.StartupSplash.Hide();
                    break;
                case WindowHandover.Ended when process.ExitCode != 0:
                    log($"'{copyPath}' ended at once with code {process.ExitCode}; these windows go on");
                    return false;
                case WindowHandover.StillStarting:
                    log($"'{copyPath}' has shown nothing in {HandoverWait.TotalSeconds:0} s; it is left to start by itself");
                    break;
            }

            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            log($"'{copyPath}' could not be started: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Removes what an update leaves beside the copy: the old copy (<c>Galnevia.old.exe</c>), a staged
    /// <c>Galnevia.exe.new</c>, and downloads named <c>Galnevia-&lt;version&gt;.exe</c>. <paramref name="self"/> is
    /// never removed; what cannot be removed is left.
    /// </summary>
    public static void RemoveWhatWasSetAside(string copyPath, string? self = null)
    {
        // A copy folder that does not exist yet means there is nothing to clear.
        var directory = Path.GetDirectoryName(copyPath)!;
        if (!Directory.Exists(directory))
        {
            return;
        }

        // An error while listing the folder ends the clearing quietly; files already deleted stay
        // deleted.
        try
        {
            foreach (var path in Directory.EnumerateFiles(directory)) // top folder of the copy folder only -- never a subfolder
            {
                var name = Path.GetFileName(path);
                // Example: Galnevia.old.exe, Galnevia.exe.new and Galnevia-2.1.exe are removed, while
                // Galnevia.exe is kept because it has no hyphen. Names are compared ignoring case.
                var set = name.Equals("Galnevia.old.exe", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Galnevia.exe.new", StringComparison.OrdinalIgnoreCase)
                    || (name.StartsWith("Galnevia-", StringComparison.OrdinalIgnoreCase)
                        && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                // With self null, SamePath is false and no matching file is spared.
                if (set && !AppCopy.SamePath(path, self))
                {
                    try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
