/*
 * Writes small files so that they appear whole or not at all, reads them back with a size cap, and
 * provides a lock file for mutual exclusion between processes. Write always goes through a
 * uniquely named sibling temporary that is flushed to disk and then moved or linked into place.
 * That happens through Replace, CreateOnUnix or a plain Windows move. Lock and Replace share one
 * retry rhythm, pausing 0, 1, 2 … up to 15 ms between attempts and sorting failures through
 * IsTransient. CreateOnUnix falls back to Lock where hard links are unavailable, so the same lock
 * also guards creation.
 */
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Galnevia.Crypto;

/// <summary>
/// Small files that hold something the rest of the software reads back and acts
/// on. Written through a synced temporary and a move, so a reader — or a second
/// process writing at the same time — only ever sees a complete one.
/// </summary>
internal static class AtomicFile
{
    /// <summary>Longest pause between two attempts, in milliseconds.</summary>
    private const int MaxPauseMilliseconds = 15;

    /// <summary>The mode of a file only its owner may read and write.</summary>
    private const UnixFileMode OwnerReadWrite = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>The modes that give users other than the owner access.</summary>
    private const UnixFileMode OthersAccess =
        UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;

    /// <summary>
    /// Writes <paramref name="content"/> to <paramref name="path"/>.
    /// </summary>
    /// <param name="overwrite">
    /// Whether an existing file may be replaced. Without it the file is only
    /// created if there is none.
    /// </param>
    /// <param name="ownerOnly">
    /// Whether only the owner may read and write the file. On Unix the file gets mode 0600; on
    /// Windows it keeps the access its folder gives it.
    /// </param>
    /// <returns>Whether the file was written.</returns>
    public static bool Write(string path, ReadOnlySpan<byte> content, bool overwrite = true, bool ownerOnly = false)
    {
        // The random name keeps concurrent writers of the same path from colliding on one
        // temporary. Placing it next to the target keeps the later move on the same volume.
        string temporary = $"{path}.{Path.GetRandomFileName()}.tmp";

        try
        {
            // CreateNew fails rather than reusing a file that already has this name.
            using (var handle = File.OpenHandle(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set before the content is written, and carried over by the move or link.
                if (ownerOnly && !OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(handle, OwnerReadWrite);
                }

                RandomAccess.Write(handle, content, 0);
                // Flushing before the move means the name never points at data that is still only
                // in cache.
                RandomAccess.FlushToDisk(handle);
            }

            if (overwrite)
            {
                Replace(temporary, path);
                return true;
            }

            // Without overwrite, creation on Unix goes through a hard link, which refuses an
            // existing target in one step.
            if (!OperatingSystem.IsWindows())
            {
                return CreateOnUnix(temporary, path);
            }

            try
            {
                // Without overwrite, File.Move throws when the target exists. The filter below
                // turns only that case into false and lets any other failure escape.
                File.Move(temporary, path);
                return true;
            }
            catch (IOException) when (File.Exists(path))
            {
                return false;
            }
        }
        finally
        {
            try
            {
                // After a move the temporary is already gone and the delete does nothing. After a
                // hard link it removes the extra name, leaving only path. Failures here are
                // swallowed so they never hide the result or the original exception.
                File.Delete(temporary);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Reads a whole file.</summary>
    /// <param name="requireOwnerOnly">
    /// Whether a file that other users than its owner may access is refused (Unix modes only).
    /// </param>
    /// <exception cref="InvalidDataException">
    /// It is longer than the kind of file expects, or others may access it when
    /// <paramref name="requireOwnerOnly"/> is set.
    /// </exception>
    public static byte[] Read(string path, int maxSize, bool requireOwnerOnly = false)
    {
        using SafeFileHandle handle = File.OpenHandle(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        if (requireOwnerOnly && !OperatingSystem.IsWindows() &&
            (File.GetUnixFileMode(handle) & OthersAccess) != 0)
        {
            throw new InvalidDataException(
                $"'{path}' may be read or changed by other users than its owner.");
        }

        long length = RandomAccess.GetLength(handle);

        // Checking the length before allocating keeps an oversized file from being loaded whole.
        // For example, a 20 000-byte file with maxSize 16 384 is refused without being read.
        if (length > maxSize)
        {
            throw new InvalidDataException(
                $"'{path}' is larger than the {maxSize} bytes expected for this kind of file.");
        }

        var content = new byte[(int)length];
        int offset = 0;

        while (offset < content.Length)
        {
            // RandomAccess.Read may return fewer bytes than asked, so the loop keeps reading at
            // the current offset until the buffer is full.
            int read = RandomAccess.Read(handle, content.AsSpan(offset), offset);

            if (read == 0)
            {
                // Shorter than it was when we looked.
                throw new InvalidDataException($"'{path}' changed while it was being read.");
            }

            offset += read;
        }

        return content;
    }

    /// <summary>
    /// Takes exclusive ownership of a lock file, waiting for it for up to
    /// <paramref name="timeout"/>.
    /// </summary>
    public static SafeFileHandle Lock(string lockPath, TimeSpan timeout)
    {
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        // Remembers when access was first refused; zero means no refusal is in progress.
        long deniedAt = 0;
        int attempt = 0;

        while (true)
        {
            try
            {
                // FileShare.None makes the open itself the lock. On Windows, DeleteOnClose removes
                // the file when the handle is disposed. On Unix the file is kept, so every process
                // locks the same file rather than one that has already been unlinked.
                return File.OpenHandle(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    OperatingSystem.IsWindows() ? FileOptions.DeleteOnClose : FileOptions.None);
            }
            catch (IOException ex) when (IsTransient(ex))
            {
                // Somebody else holds it, or it is being deleted just now.
                deniedAt = 0;

                if (System.Diagnostics.Stopwatch.GetElapsedTime(started) >= timeout)
                {
                    throw new IOException(
                        $"'{lockPath}' stayed locked by somebody else for {timeout.TotalSeconds:0.#} s.",
                        ex);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access can be refused briefly, for example while the previous holder's file is
                // being deleted on close, so the first refusal only starts a clock. The exception
                // is rethrown once refusals have lasted DeniedGrace or the overall timeout has
                // passed.
                if (deniedAt == 0)
                {
                    deniedAt = System.Diagnostics.Stopwatch.GetTimestamp();
                }
                else if (System.Diagnostics.Stopwatch.GetElapsedTime(deniedAt) >= DeniedGrace ||
                    System.Diagnostics.Stopwatch.GetElapsedTime(started) >= timeout)
                {
                    throw;
                }
            }

            // Attempt n sleeps min(n, 15) ms. The first retry is immediate, then come 1, 2 … ms,
            // and from the sixteenth attempt onward a steady 15 ms.
            Thread.Sleep(Math.Min(attempt, MaxPauseMilliseconds));
            attempt++;
        }
    }

    /// <summary>How long a replacement is retried while the file is held open.</summary>
    private static readonly TimeSpan ReplaceTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long access to a lock file may stay denied before that is taken as
    /// final.
    /// </summary>
    private static readonly TimeSpan DeniedGrace = TimeSpan.FromSeconds(1);

    /// <summary>How long the lock that stands in for a hard link is waited for.</summary>
    private static readonly TimeSpan FallbackLockTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Moves the file into place, retrying while a reader holds it open.
    /// </summary>
    private static void Replace(string temporary, string path)
    {
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        int attempt = 0;

        while (true)
        {
            try
            {
                File.Move(temporary, path, overwrite: true);
                return;
            }
            catch (Exception ex) when (
                IsTransient(ex) &&
                System.Diagnostics.Stopwatch.GetElapsedTime(started) < ReplaceTimeout)
            {
                // Only transient failures within ReplaceTimeout reach this retry. Once two seconds
                // have passed the filter is false and the last exception propagates to Write.
                Thread.Sleep(Math.Min(attempt, MaxPauseMilliseconds));
                attempt++;
            }
        }
    }

    /// <summary>
    /// Decides which failures are worth retrying. A path that cannot exist fails at once, while
    /// other IO or access errors are treated as a holder that may let go. FileNotFoundException and
    /// its kin derive from IOException, so the first test has to come before the second.
    /// </summary>
    private static bool IsTransient(Exception e)
    {
        // The path itself is wrong, so there is nothing to wait out.
        if (e is FileNotFoundException or DirectoryNotFoundException
            or DriveNotFoundException or PathTooLongException)
        {
            return false;
        }

        // Anything else of these kinds may be another process holding the file.
        return e is IOException or UnauthorizedAccessException;
    }

    /// <summary>Creates the file by a hard link, which fails if it already exists.</summary>
    [UnsupportedOSPlatform("windows")]
    private static bool CreateOnUnix(string temporary, string path)
    {
        // rc is zero on success and an errno value otherwise.
        int rc = UnixFiles.Link(temporary, path);

        if (rc == 0)
        {
            return true;
        }

        // EEXIST
        if (rc == 17)
        {
            return false;
        }

        // Where links are not supported, a lock stands in for them.
        if (!UnixFiles.LinksUnsupported(rc))
        {
            // Any other errno is a real failure and surfaces as an IOException.
            throw new IOException($"'{temporary}' could not be linked to '{path}' (errno {rc}).");
        }

        // The lock serializes creators of this path, so the existence check and the move below
        // cannot interleave with another creator using the same fallback.
        using var guard = Lock(path + ".lock", FallbackLockTimeout);

        if (File.Exists(path))
        {
            return false;
        }

        // Overwrite is allowed here only because the lock and the check above already establish
        // that there is no file.
        File.Move(temporary, path, overwrite: true);
        return true;
    }
}
