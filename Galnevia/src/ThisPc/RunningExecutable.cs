/*
 * Reports the running build's version and a SHA-256 of the very executable file the process was
 * started from. OfThisProcess takes the path from Environment.ProcessPath and hands it to HashOf.
 * HashOf streams the file through SHA-256 and gives null on an IO or access error instead of
 * throwing.
 */
using System.Reflection;
using System.Security.Cryptography;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// this process's own version and content hash.
/// </summary>
/// <param name="Version">the product version this build was packed with ("0.9.0"), null when it cannot be read</param>
/// <param name="Sha256">the lowercase hex SHA-256 of this process's own executable, null when it cannot be read</param>
/// <param name="Path">the executable's path; null when it is unknown.</param>
internal sealed record RunningExecutable(string? Version, string? Sha256, string? Path)
{
    /// <summary>
    /// what cannot be read: no version, no path, no hash.
    /// </summary>
    public static readonly RunningExecutable Unknown = new(null, null, null);

    /// <summary>
    /// the 64 KiB buffer of the self-hash read.
    /// </summary>
    private const int HashBufferSize = 64 * 1024;

    /// <summary>
    /// reads the version and computes the SHA-256 of this process's own binary.
    /// </summary>
    public static RunningExecutable OfThisProcess()
    {
        var path = Environment.ProcessPath;
        var assembly = typeof(RunningExecutable).Assembly;
        // The informational version is preferred, and the four-part assembly version is the
        // fallback.
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString();
        // A null process path gives a null hash, but the version is still read.
        return new RunningExecutable(version, path is null ? null : HashOf(path), path);
    }

    /// <summary>
    /// the running binary's own content: opened sharing reading and deleting, so a
    /// replace of this very file is not blocked by the check. Null when the file
    /// cannot be read.
    /// </summary>
    private static string? HashOf(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete, HashBufferSize, FileOptions.SequentialScan);
            // Gives 64 lowercase hex characters for the 32-byte digest.
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become null; any other exception reaches the caller.
            return null;
        }
    }
}
