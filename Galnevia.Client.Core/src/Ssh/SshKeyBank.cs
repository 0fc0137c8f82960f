/*
 * Keeps the app's own ssh keys as one private file and one .pub file per key in one folder, with
 * the list of entries owned by the caller and changed in place. Create picks an unused random kid,
 * runs ssh-keygen to write both files, reads the public line back and only then appends an entry.
 * Delete removes both files first and only then the entry, and can hand the entry to
 * SshPcRecords.MoveToDetach to queue its accounts. Every path goes through PrivateKeyPath, which
 * accepts only a kid, so Keys and Find leave out entries whose id is not one. CleanName, LineFor
 * and Normalize all fold names through the same Collapse.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Galnevia.Protocol.Session;
using SystemFile = System.IO.File;
using SystemPath = System.IO.Path;

namespace Galnevia.Client.Core.Ssh;

/// <summary>
/// The ssh keys the app keeps, one pair of files per key under one folder. It
/// makes a key by running ssh-keygen, names one, renames one and deletes one
/// again. The list of entries is handed in by the caller.
/// </summary>
public sealed class SshKeyBank
{
    /// <summary>How many keys the list keeps.</summary>
    public const int MaxKeys = 500;

    /// <summary>How long the name of a key can be.</summary>
    public const int MaxName = 80;

    /// <summary>
    /// How long a freshly made key is left to be written out for.
    /// </summary>
    static readonly TimeSpan KeyGenerationTimeout = TimeSpan.FromSeconds(60);

    /// <summary>How long the kid of a key is, in hex digits.</summary>
    public const int IdLength = 12;

    /// <summary>
    /// Create, Rename and Delete change this list in place; saving it is left to the caller.
    /// </summary>
    readonly List<SshKeyEntry> _entries;
    /// <summary>
    /// Gives the path of ssh-keygen, or null when there is none, which makes Create throw before
    /// anything is written.
    /// </summary>
    readonly Func<string?> _findKeyGenerator;

    /// <summary>
    /// The list is held by reference, not copied. When findKeyGenerator is given, it replaces the
    /// default search for ssh-keygen.
    /// </summary>
    public SshKeyBank(string folder, List<SshKeyEntry> keys, Func<string?>? findKeyGenerator = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(keys);
        Folder = folder;
        _entries = keys;
        _findKeyGenerator = findKeyGenerator ?? SshClientFiles.FindKeyGenerator;
    }

    /// <summary>The folder the key files live in.</summary>
    public string Folder { get; }

    /// <summary>
    /// The folder the app keeps the key files it makes in, inside the folder ssh
    /// keeps its own files in.
    /// </summary>
    public static string DefaultFolder() =>
        SystemPath.Combine(SshClientFiles.DefaultDirectory(), "galnevia");

    /// <summary>
    /// Whether this is the kid of one of our keys: the name <see cref="Create"/>
    /// gives a key it makes.
    /// </summary>
    public static bool IsId(string? id) =>
        id is { Length: IdLength } && id.All(Uri.IsHexDigit);

    /// <summary>The keys, in the order they were put on.</summary>
    public IReadOnlyList<SshKey> Keys => [.. _entries
        .Where(entry => IsId(entry.Id))
        .Select(View)];

    /// <summary>
    /// An entry whose id is not a kid counts as absent here, since View would throw on its path.
    /// </summary>
    public SshKey? Find(string id)
    {
        var entry = FindEntry(id);
        return entry is null || !IsId(entry.Id) ? null : View(entry);
    }

    /// <summary>
    /// Makes a key with no passphrase and names it. When making it fails, what was
    /// written of either half is deleted again.
    /// </summary>
    public SshKey Create(string name)
    {
        // The name is checked before ssh-keygen is looked for, so a bad name throws without
        // starting anything.
        var comment = CleanName(name);
        if (_entries.Count(entry => IsId(entry.Id)) >= MaxKeys) throw new SshKeyBankException("There are already too many keys to make another.");
        var ssh = _findKeyGenerator() ?? throw new SshKeyBankException("There is no ssh-keygen on this PC to make a key with.");
        string id, path;
        // Draws again while either file already exists or an entry has the kid in any case. The
        // files written below are therefore new, and the cleanup in the catch blocks never deletes
        // an older key.
        do
        {
            // IdLength / 2 = 6 random bytes give twelve hex digits, lowercased, so the result
            // always passes IsId.
            id = Convert.ToHexString(RandomNumberGenerator.GetBytes(IdLength / 2)).ToLowerInvariant();
            path = PrivateKeyPath(id);
        } while (SystemFile.Exists(path) || SystemFile.Exists(path + ".pub") || _entries.Any(entry => string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase)));
        try
        {
            // The folder is made, or closed to others, before ssh-keygen writes into it.
            CreateFolder(Folder);
            var start = new ProcessStartInfo(ssh)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Each argument is passed on its own through ArgumentList, so a name with spaces stays
            // a single -C argument. -N with an empty string gives the key no passphrase, and -q
            // keeps ssh-keygen quiet.
            foreach (var argument in new[] { "-q", "-t", "ed25519", "-N", string.Empty, "-C", comment, "-f", path })
                start.ArgumentList.Add(argument);
            using var run = Process.Start(start) ?? throw new SshKeyBankException("The key could not be made.", "ssh-keygen did not start");
            // Input is closed so that nothing it asks can wait for an answer, and
            // the output is read so that the pipes do not fill.
            run.StandardInput.Close();
            var stdout = run.StandardOutput.ReadToEndAsync();
            var stderr = run.StandardError.ReadToEndAsync();
            // After 60 seconds the whole process tree is killed, and the throw below reaches the
            // catch that deletes whatever was written.
            if (!run.WaitForExit(KeyGenerationTimeout))
            {
                run.Kill(entireProcessTree: true);
                throw new SshKeyBankException("The key could not be made.", "ssh-keygen did not finish in time");
            }
            // Read to the end only once it has gone.
            run.WaitForExit();
            _ = stdout.Result;
            // A zero exit code alone is not enough: both files have to be there too.
            if (run.ExitCode != 0 || !SystemFile.Exists(path) || !SystemFile.Exists(path + ".pub"))
                throw new SshKeyBankException("The key could not be made.", $"ssh-keygen exited with code {run.ExitCode}: {stderr.Result.Trim()}");
            // The file is the key, so what is recorded is read back out of it and
            // not taken from what was asked for.
            if (!SshPublicKeyLine.TryParse(SystemFile.ReadLines(path + ".pub").FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)), out var line))
                throw new SshKeyBankException("The key could not be made.", "ssh-keygen wrote no public key line");
            // The time is cut to whole seconds in UTC, e.g. 10:15:42.870 becomes 10:15:42 with a
            // zero offset.
            var entry = new SshKeyEntry { Id = id, Name = comment, Created = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()), PublicKey = line.ToString() };
            // The entry is added only after both files and the public line have been checked, so a
            // failed run leaves the list as it was.
            _entries.Add(entry);
            return View(entry);
        }
        // IOException and UnauthorizedAccessException are what the folder and the
        // files can hit, InvalidOperation what an exited process that is still
        // asked about gives back, Win32 what Start gives back when the file will
        // not start.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            // Both halves are removed, as ssh-keygen may have written one and not the other.
            // TryDelete swallows its own errors, so the first error is the one thrown.
            TryDelete(path);
            TryDelete(path + ".pub");
            throw new SshKeyBankException("The key could not be made.", error.Message, error);
        }
        catch (SshKeyBankException)
        {
            // The same cleanup runs for failures raised inside the try, such as the timeout or a
            // missing file, which are rethrown as they are.
            TryDelete(path);
            TryDelete(path + ".pub");
            throw;
        }
    }

    /// <summary>
    /// Gives a key a new name. The name is only a label kept in the list; false
    /// when there is no such key.
    /// </summary>
    public bool Rename(string id, string name)
    {
        // The name is checked before the lookup, so a bad name throws even for an id that is not
        // there. Unlike Delete, the id need not be a kid.
        var comment = CleanName(name);
        var entry = FindEntry(id);
        if (entry is null) return false;
        entry.Name = comment;
        return true;
    }

    /// <summary>
    /// Takes a key off and forgets it, files included. When the pcs are given,
    /// each account the key is bound to is queued to have the key taken off it.
    /// </summary>
    public SshKeyEntry? Delete(string id, IEnumerable<ISshPcRecords>? pcs = null)
    {
        var entry = FindEntry(id);
        if (entry is null) return null;
        // An entry whose id is not a kid has no files this class could have made, so it is only
        // taken off the list.
        if (IsId(entry.Id))
        {
            var key = PrivateKeyPath(entry.Id);
            try
            {
                // The files go first: if deleting throws, the entry stays on the list and no
                // account is queued, so the call can be repeated.
                DeleteFile(key);
                DeleteFile(key + ".pub");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new SshKeyBankException("The files of the key cannot be deleted.", error.Message, error);
            }
        }
        _entries.Remove(entry);
        // The entry is passed after it is off the list, with its kid and public line still set, so
        // the queue gets the key line.
        if (pcs is not null) SshPcRecords.MoveToDetach(pcs, entry);
        return entry;
    }

    /// <summary>Makes a folder and closes it to everyone but the one who owns it.</summary>
    public static void CreateFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // On Windows the folder is only made; its access rules are not changed here.
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(folder);
            return;
        }
        // A new folder gets owner read, write and search only, i.e. 0700.
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A folder that was already there keeps its mode, so it is closed here
        // when it is open to anyone else.
        if ((SystemFile.GetUnixFileMode(folder) & ~(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute)) != 0)
            SystemFile.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Where the private half sits. Rejects what is not a kid, so the answer
    /// cannot be pointed outside the folder.
    /// </summary>
    public string PrivateKeyPath(string id)
    {
        // IsId allows only hex digits, so "../x" or anything with a separator fails and the
        // combined path is always a direct child of Folder.
        if (!IsId(id))
            throw new ArgumentException("Not the id of a key.", nameof(id));
        // Lowercased so that a kid given in upper case maps to the same file Create wrote.
        return SystemPath.Combine(Folder, id.ToLowerInvariant());
    }

    /// <summary>
    /// The line the server is handed for a key: the kind and the blob, and then
    /// the name, cut to its limit.
    /// </summary>
    public static string LineFor(string name, string publicKeyLine)
    {
        if (!SshPublicKeyLine.TryParse(publicKeyLine, out var line))
            throw new ArgumentException("Not a public key line.", nameof(publicKeyLine));
        // Unlike CleanName, a long name is cut to 80 characters and an empty one is let through.
        var comment = Collapse(name);
        if (comment.Length > MaxName) comment = comment[..MaxName];
        var withName = new SshPublicKeyLine(line.Type, line.Key, comment).ToString();
        // A long name cannot take the line past the limit: the line is still who
        // the key is without one.
        return System.Text.Encoding.UTF8.GetByteCount(withName) > 1024
            ? line.Identity
            : withName;
    }

    /// <summary>
    /// Folds what is typed for a key's name down to what it is kept as. An empty
    /// name or one that is too long is refused; nothing is cut.
    /// </summary>
    public static string CleanName(string name)
    {
        // Uses the same fold as LineFor and Normalize, e.g. "  work\tlaptop " becomes "work
        // laptop".
        var comment = Collapse(name);
        if (comment.Length == 0) throw new SshKeyBankException("The key needs a name.");
        if (comment.Length > MaxName) throw new SshKeyBankException("The name of the key is too long.");
        return comment;
    }

    /// <summary>
    /// Takes the entries the list was loaded as and keeps those with a valid kid
    /// and a public key line, once each and up to the limit. Kids are lowercased,
    /// names folded, and an empty name is replaced by the kid.
    /// </summary>
    public static List<SshKeyEntry> Normalize(List<SshKeyEntry> loaded)
    {
        var entries = new List<SshKeyEntry>();
        // A null list is read as an empty one.
        foreach (var entry in loaded ?? [])
        {
            // The limit counts kept entries, so the 501st valid entry and every one after it are
            // dropped, whatever they hold.
            if (entries.Count >= MaxKeys) break;
            if (entry is null || !IsId(entry.Id) || !SshPublicKeyLine.TryParse(entry.PublicKey, out var line)) continue;
            // Of two ids that differ only in case, the first wins; the check ignores case, so it
            // works before lowercasing.
            if (entries.Any(one => string.Equals(one.Id, entry.Id, StringComparison.OrdinalIgnoreCase))) continue;
            entry.Id = entry.Id.ToLowerInvariant();
            // The public key is stored as SshPublicKeyLine writes it back, not as it was loaded.
            entry.PublicKey = line.ToString();
            // A name the fold left with nothing keeps the kid there is instead,
            // and one that ran past the limit is cut rather than the entry lost.
            var comment = Collapse(entry.Name);
            entry.Name = comment.Length == 0 ? entry.Id
                : comment.Length > MaxName ? comment[..MaxName]
                : comment;
            entries.Add(entry);
        }
        return entries;
    }

    /// <summary>The entry with this kid, whatever its case.</summary>
    SshKeyEntry? FindEntry(string? id) =>
        id is null ? null : _entries.FirstOrDefault(entry => string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>What is shown of a key, with its algorithm, fingerprint and files.</summary>
    SshKey View(SshKeyEntry entry)
    {
        // Throws for an id that is not a kid, which is why Keys and Find filter first.
        var path = PrivateKeyPath(entry.Id);
        // The last argument is true when the private file is not on disk. AlgorithmOf gives
        // "ed25519" for "ssh-ed25519", "rsa-256" for "rsa-sha2-256" and "ecdsa-nistp256" for
        // "ecdsa-sha2-nistp256"; an unreadable line gives an empty algorithm.
        return new SshKey(
            entry.Id,
            entry.Name,
            entry.Created,
            entry.PublicKey,
            SshPublicKeyLine.TryParse(entry.PublicKey, out var line) ? AlgorithmOf(line.Type) : string.Empty,
            SshClientFiles.Fingerprint(entry.PublicKey),
            path,
            path + ".pub",
            !SystemFile.Exists(path));
    }

    /// <summary>The algorithm of a key type, without its "ssh-" prefix or "-sha2" part.</summary>
    static string AlgorithmOf(string type) =>
        type.StartsWith("ssh-", StringComparison.Ordinal) ? type["ssh-".Length..] : type.Replace("-sha2", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Collapses every run of spacing and control characters in a name to one
    /// space, dropping it at the start and end.
    /// </summary>
    static string Collapse(string? name)
    {
        var builder = new System.Text.StringBuilder();
        var pending = false;
        foreach (var character in name ?? string.Empty)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                // pending is set only once something has been kept, so a leading run is dropped,
                // and a trailing run never reaches a character to put its space before; e.g. "\n a
                // \t b " becomes "a b".
                pending = builder.Length > 0;
                continue;
            }
            if (pending) { builder.Append(' '); pending = false; }
            builder.Append(character);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Used by Delete, where any failure other than a missing folder propagates. File.Delete does
    /// not throw for a missing file, so a key whose files are already gone is still removed.
    /// </summary>
    static void DeleteFile(string path)
    {
        try
        {
            SystemFile.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
            // A folder that is already gone holds no file to delete.
        }
    }

    /// <summary>
    /// Used only in cleanup after a failed Create. DirectoryNotFoundException is an IOException, so
    /// it is swallowed as well.
    /// </summary>
    static void TryDelete(string path)
    {
        try { SystemFile.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
