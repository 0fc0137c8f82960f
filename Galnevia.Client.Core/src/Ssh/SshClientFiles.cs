/*
 * Chooses and reads the user's OpenSSH public key, computes SHA-256 fingerprints, and keeps a
 * known_hosts file up to date. FindOrMakePublicKey tries three sources in turn: an explicitly
 * named file, then the standard key names under the directory, then a new ed25519 key from
 * ssh-keygen, which FindKeyGenerator locates. Every path ends in ReadKeyLine, so the returned line
 * is always the parsed, normalised key. Failures that leave the client without a key come back as
 * a Note with a null Path rather than an exception; an unreadable named file still throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Ssh;

/// <summary>
/// An SSH file that cannot be read, or that holds no public key line.
/// </summary>
/// <remarks>
/// The message names the file it was about, so a caller can show which file is at fault.
/// </remarks>
public sealed class SshClientFileException : Exception
{
    /// <summary>Reports file content that is unreadable or in a form the SSH file format does not hold.</summary>
    public SshClientFileException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}

/// <summary>
/// A public key file the client will sign with, and what defined it: the file itself,
/// what is in it, or what the client decided when there was no file to find.
/// </summary>
/// <param name="Path">A public key file, or <c>null</c> when the client does not sign at all.</param>
/// <param name="Line">The first line of the file - the public key the client signs with.</param>
/// <param name="Note">What the client decided, or <c>null</c> when the file was given or found and there is nothing to say.</param>
public sealed record PublicKeyFile(string? Path, string Line, string? Note);

/// <summary>
/// Reads and makes the files OpenSSH keeps the SSH keys in: a user's own public and private
/// key in <c>~/.ssh</c>, and <c>known_hosts</c>, the host keys a machine already trusts.
/// </summary>
/// <remarks>
/// Where they live is left to the SSH client, so <c>ssh</c> and this program read the same files.
/// Errors from the operating system carry the path they were about.
/// </remarks>
public static class SshClientFiles
{
    /// <summary>The files a public key is looked for under <c>~/.ssh</c>, in OpenSSH's preference order.</summary>
    public static readonly string[] PublicKeyNames =
    [
        "id_ed25519.pub",
        "id_ecdsa.pub",
        "id_rsa.pub",
    ];

    /// <summary>The file a key is made into when there is no key to find.</summary>
    private const string GeneratedKeyName = "id_ed25519";

    /// <summary>How long <c>ssh-keygen</c> may take before it is given up on.</summary>
    private static readonly TimeSpan KeyGenerationTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Where OpenSSH keeps the keys behind a client: <c>~/.ssh</c>.</summary>
    public static string DefaultDirectory()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

    /// <summary>The <c>known_hosts</c> file in the directory OpenSSH keeps the keys in.</summary>
    public static string KnownHostsPath(string directory) => Path.Combine(directory, "known_hosts");

    /// <summary>
    /// Chooses the public key a client signs with, making one when its user has none.
    /// </summary>
    /// <remarks>
    /// A named file is taken as given; without one the first file of
    /// <see cref="PublicKeyNames"/> that exists and reads is; with neither, <c>ssh-keygen</c>
    /// is asked to make an ed25519 key.
    /// </remarks>
    /// <param name="givenFile">The public key file asked for, or <c>null</c> for what this user keeps.</param>
    /// <param name="directory">the SSH key directory (<c>~/.ssh</c>).</param>
    public static PublicKeyFile FindOrMakePublicKey(string? givenFile, string directory)
    {
        // The directory is checked even when a file is named, so a blank directory is rejected
        // before any file is looked at.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        // A named file is not caught here, so its SshClientFileException reaches the caller
        // instead of falling back to the standard names.
        if (givenFile is not null)
        {
            return new PublicKeyFile(givenFile, ReadKeyLine(givenFile), null);
        }

        // The order of PublicKeyNames decides the winner: with both id_ecdsa.pub and id_rsa.pub
        // present, the ecdsa key is used.
        foreach (var name in PublicKeyNames)
        {
            var found = Path.Combine(directory, name);
            if (File.Exists(found))
            {
                try
                {
                    return new PublicKeyFile(found, ReadKeyLine(found), null);
                }
                catch (SshClientFileException)
                {
                    // One of several candidates cannot keep the rest from being used.
                    continue;
                }
            }
        }

        // This point is reached only when no candidate exists or every one of them failed to read
        // or parse.
        var keyTool = FindKeyGenerator();
        if (keyTool is null)
        {
            // The null Path tells the caller to connect without signing, and the Note explains
            // why.
            return new PublicKeyFile(
                null,
                string.Empty,
                $"no public key in {directory} and no ssh-keygen on this PC to make one");
        }

        // This is the private key path; ssh-keygen writes the public half beside it with .pub
        // appended, which the later checks rely on.
        var keyPath = Path.Combine(directory, GeneratedKeyName);
        try
        {
            // ssh-keygen is given a path inside this directory, so the directory must exist before
            // the tool runs.
            Directory.CreateDirectory(directory);
            var start = new ProcessStartInfo(keyTool)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // -q silences progress output, -N gives the passphrase, -C sets the comment stored in
            // the key, and -f names the output file.
            foreach (var argument in new[]
                     {
                         // An empty passphrase.
                         "-q", "-t", "ed25519", "-N", string.Empty,
                         "-C", "galnevia@" + Environment.MachineName,
                         "-f", keyPath,
                     })
            {
                // ArgumentList passes each entry as its own argument, so the empty passphrase
                // still arrives as a distinct empty argument rather than vanishing.
                start.ArgumentList.Add(argument);
            }

            using var keyGen = Process.Start(start) ?? throw new InvalidOperationException("ssh-keygen did not start");
            // Closing stdin means any prompt the tool raises reads end of input instead of waiting
            // until the timeout.
            keyGen.StandardInput.Close();
            // Standard error is drained asynchronously before the wait, so a full error pipe
            // cannot stall the process while WaitForExit blocks.
            var errors = keyGen.StandardError.ReadToEndAsync();
            if (!keyGen.WaitForExit(KeyGenerationTimeout))
            {
                // The whole process tree is killed so no child of ssh-keygen is left running after
                // the timeout.
                keyGen.Kill(entireProcessTree: true);
                return new PublicKeyFile(null, string.Empty, "ssh-keygen did not finish in time");
            }

            // A zero exit code is not trusted alone; the public file must also exist before it is
            // read below.
            if (keyGen.ExitCode != 0 || !File.Exists(keyPath + ".pub"))
            {
                return new PublicKeyFile(null, string.Empty, $"ssh-keygen exited with code {keyGen.ExitCode}: {errors.Result.Trim()}");
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            // Win32Exception covers an executable that exists but cannot be started; every listed
            // failure becomes a Note instead of an exception.
            return new PublicKeyFile(null, string.Empty, "a key could not be made: " + error.Message);
        }

        // This read sits outside the catch, so a generated file that fails to parse throws
        // SshClientFileException to the caller.
        return new PublicKeyFile(keyPath + ".pub", ReadKeyLine(keyPath + ".pub"), null);
    }

    /// <summary>The SHA-256 fingerprint of a public key line, in the form <c>ssh</c> shows it.</summary>
    /// <remarks><c>SHA256:</c> then the digest base64-encoded without padding; an empty string
    /// when the line is not a public key line.</remarks>
    public static string Fingerprint(string keyLine)
    {
        if (!SshPublicKeyLine.TryParse(keyLine, out var publicKey))
        {
            return string.Empty;
        }

        var digest = SHA256.HashData(Convert.FromBase64String(publicKey.Key));
        // A SHA-256 digest is 32 bytes, which encodes to 44 base64 characters ending in one '=';
        // trimming it leaves the 43-character form ssh prints.
        return "SHA256:" + Convert.ToBase64String(digest).TrimEnd('=');
    }

    /// <summary>
    /// Records <paramref name="keyLine"/> as trusted on <paramref name="hostPattern"/>, replacing
    /// anything the file already trusts there instead of keeping two keys for one name.
    /// </summary>
    /// <param name="path">The <c>known_hosts</c> file (created when it does not exist).</param>
    /// <param name="hostPattern"><c>[host]:port</c> for a TCP endpoint, the name for port 22.</param>
    /// <param name="keyLine">A public key line whose type is trusted.</param>
    public static KnownHostsChange UpsertKnownHost(string path, string hostPattern, string keyLine)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(hostPattern);
        if (!SshPublicKeyLine.TryParse(keyLine, out var publicKey))
        {
            throw new ArgumentException("The host key is not a public key line.", nameof(keyLine));
        }

        // The entry written is the host pattern followed by the parsed key's identity, not the
        // caller's raw line.
        var entry = hostPattern + " " + publicKey.Identity;
        // ReadAllLines strips the line endings, so every line kept here is later rewritten with LF
        // endings.
        var existing = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var kept = new List<string>(existing.Count + 1);
        var change = KnownHostsChange.Added;
        var exactKept = false;
        foreach (var line in existing)
        {
            // `host type key [comment]` - OpenSSH's known_hosts layout.
            var fields = line.Split([' ', '\t'], 3, StringSplitOptions.RemoveEmptyEntries);
            // Only lines whose pattern and key type both match are candidates; a different key
            // type for the same host is kept untouched.
            if (fields.Length >= 3 && fields[0] == hostPattern && fields[1] == publicKey.Type)
            {
                // Only the first token after the type is compared, so a matching key with a
                // different comment still counts as the same key.
                if (fields[2].Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries)[0] == publicKey.Key)
                {
                    // An earlier replacement is not downgraded: Replaced stays Replaced even when
                    // a later line matches exactly.
                    change = change == KnownHostsChange.Added ? KnownHostsChange.Unchanged : change;
                    kept.Add(line);
                    exactKept = true;
                }
                else
                {
                    change = KnownHostsChange.Replaced;
                }

                continue;
            }

            kept.Add(line);
        }

        // When the exact key was already present, the file is not written at all.
        if (change != KnownHostsChange.Unchanged)
        {
            if (!exactKept)
            {
                kept.Add(entry);
            }

            // GetFullPath gives a bare file name a directory, so GetDirectoryName has a parent to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // The file is written in UTF-8 without a BOM, with LF separators and a trailing
            // newline.
            File.WriteAllText(path, string.Join("\n", kept) + "\n", new UTF8Encoding(false));
        }

        return change;
    }

    /// <summary>
    /// The <c>ssh-keygen</c> that can make a key, or <c>null</c> when there is none.
    /// </summary>
    /// <remarks>The system's own copy is tried first - Windows' OpenSSH directory or
    /// <c>/usr/bin</c> - then each directory on <c>PATH</c>.</remarks>
    public static string? FindKeyGenerator()
    {
        // The copy shipped with the operating system is preferred over whatever PATH lists first.
        var systemDefault = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh-keygen.exe")
            : "/usr/bin/ssh-keygen";
        if (File.Exists(systemDefault))
        {
            return systemDefault;
        }

        // On Windows only the .exe name is tried; elsewhere the bare name is.
        string[] extensions = OperatingSystem.IsWindows() ? [".exe"] : [string.Empty];
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var extension in extensions)
            {
                // Windows PATH entries may be quoted, and the quotes must be removed before the
                // path is combined.
                var candidate = Path.Combine(directory.Trim('"'), "ssh-keygen" + extension);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The public key a file holds - its first key line - as one <c>algorithm base64</c>.
    /// </summary>
    /// <exception cref="SshClientFileException">The file is unreadable or holds no public key.</exception>
    private static string ReadKeyLine(string path)
    {
        string? firstLine;
        try
        {
            // Leading blank lines are skipped; a file with no non-blank line gives null here.
            firstLine = File.ReadLines(path).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            throw new SshClientFileException($"The public key file '{path}' cannot be read: {error.Message}", error);
        }

        if (!SshPublicKeyLine.TryParse(firstLine, out var publicKey))
        {
            throw new SshClientFileException(
                $"The public key file '{path}' does not hold a public key line (ssh-ed25519, ecdsa-sha2-nistp256 or ssh-rsa followed by the key).");
        }

        // The parsed form is returned, so callers get the normalised key rather than the file's
        // raw text.
        return publicKey.ToString();
    }
}
