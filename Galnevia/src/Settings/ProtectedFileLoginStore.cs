/*
 * Keeps the saved Windows logins and their passwords as one JSON document, sealed by an
 * ISecretProtector, in a single file of the state folder. Every public call takes the instance
 * lock. Read then unseals and parses the whole file into entries. Save and Remove change that list
 * in memory and hand it to Write, which serializes it, seals it and replaces the file. A missing
 * file reads as no logins. An unreadable, oversized or unsealable file raises
 * WindowsLoginStoreException, which List, Remove and PasswordOf turn into empty answers and which
 * Save meets by moving the file aside and starting anew.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galnevia.Client.Core;

namespace Galnevia.Client.Settings;

/// <summary>
/// The logins of Windows sealed in one file of the state folder: the
/// password stays sealed on the disk, never in a plain file.
/// </summary>
/// <remarks>
/// <para>
/// The file stores, per recorded login, its identifier, the name of the
/// account of Windows, an optional description and the password, the whole
/// content sealed by the protector. A file that does not unseal — the
/// protector of another machine or of another application found — or whose
/// content is no longer of a login tracked whole is never a state emptier:
/// it is moved aside before the next recording. Each recording replaces the
/// file anew, under the mutual exclusion in the process, so the logins are
/// not lost, doubled or entangled between two moments of one same UI.
/// </para>
/// </remarks>
internal sealed partial class ProtectedFileLoginStore : IWindowsLoginStore
{
    /// <summary>The name of the file of the logins in the state folder.
    /// </summary>
    public const string DefaultFileName = "logins.bin";

    /// <summary>The purpose naming the use of what is sealed, the one the
    /// default protector of a machine assigns.</summary>
    public const string Purpose = "Galnevia.WindowsLogins.v1";

    /// <summary>A bigger file is no file of the logins.</summary>
    private const int MaxFileBytes = 1048576;

    /// <summary>
    /// Read and write for the owning user alone, with no group or other permission bits.
    /// </summary>
    private const UnixFileMode OwnerOnly =
        UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>How long the replacement of the file waits.</summary>
    private static readonly TimeSpan ReplaceTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Camel case gives the JSON keys id, user, description, kept and password. Read and Write
    /// share these options, so a key written by one is found by the other.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Seals the whole serialized file on Write and unseals it on Read. A CryptographicException
    /// from it counts as an unreadable file, not as an empty one.
    /// </summary>
    private readonly ISecretProtector _protector;
    /// <summary>
    /// Optional sink for trace messages; every use goes through a null-conditional call, so no
    /// logger is required.
    /// </summary>
    private readonly Action<string>? _log;
    /// <summary>
    /// List, Save, Remove and PasswordOf all hold this lock. A Save's read, change and write on
    /// this instance therefore never interleaves with another call on the same instance.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// A store of the logins of <paramref name="stateDirectory"/> protected by
    /// the protector the application assigns to it.
    /// </summary>
    /// <param name="stateDirectory">The state folder of the application.
    /// </param>
    /// <param name="protector">Another protector, a test one.</param>
    /// <param name="log">A saying of the trace, or <see langword="null"/>.
    /// </param>
    public ProtectedFileLoginStore(
        string stateDirectory,
        ISecretProtector? protector = null,
        Action<string>? log = null)
    {
        // A null or empty folder fails here, before any path or protector is built.
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        FilePath = Path.Combine(stateDirectory, DefaultFileName);
        // Without a supplied protector, one is obtained for Purpose, the state folder and the name
        // "state.key"; Read and Write both go through this one instance.
        _protector = protector
            ?? SecretProtectors.For(Purpose, stateDirectory, "state.key");
        _log = log;
    }

    /// <summary>The file of the logins of the state folder.</summary>
    public string FilePath { get; }

    /// <inheritdoc />
    /// <remarks>The empty list at the first file of logins of the user and,
    /// as much, at any file it cannot read — unreadable, enciphered on
    /// another machine or of a content not tracked whole: an empty list is
    /// never a user erased.</remarks>
    public IReadOnlyList<WindowsLogin> List()
    {
        // Only WindowsLoginStoreException is absorbed. Listing never moves the file aside, so an
        // unreadable file stays in place for a later Save to deal with.
        try
        {
            return ListOrThrow();
        }
        catch (WindowsLoginStoreException)
        {
            return Array.Empty<WindowsLogin>();
        }
    }

    /// <inheritdoc />
    /// <remarks>The empty list at the first file of logins of the user; a
    /// file of a content not tracked whole stays untouched here, too
    /// (ordered by account and then by description).</remarks>
    public IReadOnlyList<WindowsLogin> ListOrThrow()
    {
        // The lock keeps a listing from reading the file while a Save or Remove of this instance
        // is replacing it.
        lock (_gate)
        {
            // The result is copied into a fresh list and wrapped read-only, so callers cannot
            // change what a later call returns.
            var logins = new List<WindowsLogin>();
            logins.AddRange(Ordered(Read().Select(entry => entry.Login)));
            return logins.AsReadOnly();
        }
    }

    /// <inheritdoc />
    /// <remarks>Several logins may name the same account of Windows; the
    /// kept moment is the one of the recording. A replacement without a
    /// password keeps the one recorded.</remarks>
    public WindowsLogin Save(
        string? id,
        string user,
        string? password,
        string description)
    {
        // A user of only spaces is rejected, so the trimmed user written below is never empty and
        // passes Read's non-empty check when it is read back.
        ArgumentException.ThrowIfNullOrWhiteSpace(user);
        ArgumentNullException.ThrowIfNull(description);
        if (id != null && !WindowsLogin.IsId(id))
        {
            throw new ArgumentException("Not the id of a login.", nameof(id));
        }

        // A null password means "keep the stored one", which only an existing login has, so a new
        // login without a password is refused before the file is touched.
        if (password == null && id == null)
        {
            throw new ArgumentException(
                "A new login needs a password.", nameof(password));
        }

        lock (_gate)
        {
            List<Entry> stored;
            try
            {
                // An unreadable file is not merged with the new login. It is moved to the
                // ".unreadable" copy and the new file holds only this login. If an id was given
                // with a null password, the move has already happened when the lookup below
                // throws.
                stored = Read();
            }
            catch (WindowsLoginStoreException)
            {
                // A file that cannot be read is set aside and a new one
                // written from the logins of the saving.
                SetAside();
                stored = new();
            }

            // Ids are lowercased here as in Read, so the ordinal match below finds "ABCD…" stored
            // as "abcd…". Without an id a fresh one is drawn.
            id = id?.ToLowerInvariant() ?? WindowsLogin.NewId();
            var index = stored.FindIndex(entry => entry.Login.Id == id);
            // The stored password is reused only for a matching id; with no match there is nothing
            // to keep and the call throws without writing.
            var entered = password
                ?? (index >= 0
                    ? stored[index].Password
                    : throw new WindowsLoginStoreException(
                        "There is no login of that id to keep the password of."));
            // User and description are trimmed, so "  alice " is stored as "alice". Kept is always
            // reset to now, even when only the description changed.
            var saved = new WindowsLogin(
                id, user.Trim(), description.Trim(), DateTimeOffset.Now);
            // A replacement keeps the entry's place in the file; the order on disk does not matter
            // because listings sort.
            if (index >= 0)
            {
                stored[index] = new Entry(saved, entered);
            }
            else
            {
                stored.Add(new Entry(saved, entered));
            }

            // The saved login is returned only after Write returns; a sealing or writing failure
            // surfaces as WindowsLoginStoreException instead.
            Write(stored);
            return saved;
        }
    }

    /// <inheritdoc />
    /// <remarks>False though to erase a file that cannot be read: there is
    /// nothing of the user there to obey, and nothing erased.</remarks>
    public bool Remove(string id)
    {
        // A malformed id cannot match any stored entry, because Read drops such ids, so the file
        // is not even read.
        if (!WindowsLogin.IsId(id))
        {
            return false;
        }

        lock (_gate)
        {
            List<Entry> stored;
            try
            {
                stored = Read();
            }
            catch (WindowsLoginStoreException)
            {
                // Unlike Save, Remove leaves an unreadable file where it is and reports that
                // nothing was removed.
                return false;
            }

            // Every entry with that id, in any case, is removed. When none matched, the file is
            // not rewritten.
            if (stored.RemoveAll(entry => string.Equals(
                    entry.Login.Id, id, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                return false;
            }

            Write(stored);
            return true;
        }
    }

    /// <inheritdoc />
    /// <remarks>Null, too, of a file that cannot be read; as the listing,
    /// it never looks for a copy set aside.</remarks>
    public string? PasswordOf(string id)
    {
        // As in Remove, a malformed id answers null without reading the file.
        if (!WindowsLogin.IsId(id))
        {
            return null;
        }

        lock (_gate)
        {
            try
            {
                // The first entry with a matching id, compared without case, supplies the
                // password; no match gives null.
                return Read().FirstOrDefault(entry => string.Equals(
                    entry.Login.Id, id, StringComparison.OrdinalIgnoreCase))
                    ?.Password;
            }
            catch (WindowsLoginStoreException)
            {
                // An unreadable file and an unknown id both answer null, so callers cannot tell
                // the two apart here.
                return null;
            }
        }
    }

    /// <summary>The one order of the lists done: by account and then by
    /// description, both without their letters' cases.</summary>
    private static IEnumerable<WindowsLogin> Ordered(IEnumerable<WindowsLogin> logins) =>
        logins
            .OrderBy(login => login.User, StringComparer.OrdinalIgnoreCase)
            .ThenBy(login => login.Description, StringComparer.OrdinalIgnoreCase);

    /// <summary>The file of the logins of the state folder, unsealed, or the
    /// empty list at a file that was not found yet.</summary>
    /// <remarks>The unsealed bytes of the file are destroyed after their
    /// reading in every way.</remarks>
    private List<Entry> Read()
    {
        // Read is called only under _gate, by every public operation.
        byte[] raw;
        try
        {
            raw = File.ReadAllBytes(FilePath);
        }
        catch (Exception error) when (
            error is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or state folder is the first run, not an error, so it yields an empty
            // list.
            return new();
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
            // Other I/O and access failures become WindowsLoginStoreException, which also logs the
            // reason.
            throw Unreadable(error.Message, error);
        }

        // The size is checked before unsealing. A file of 1048577 bytes is refused without passing
        // through the protector.
        if (raw.Length > MaxFileBytes)
        {
            throw Unreadable(
                $"it has {raw.Length} bytes, more than a file of logins has", null);
        }

        // It stays null until unsealing succeeds, so the finally block zeroes only a buffer that
        // really holds plaintext.
        byte[]? unsealed = null;
        try
        {
            unsealed = _protector.Unprotect(raw);
            // A document that is the JSON literal null deserializes to null and is routed to the
            // same unreadable path as malformed JSON.
            var file = JsonSerializer.Deserialize<LoginFile>(unsealed, Json)
                ?? throw new JsonException("The file holds no logins.");
            var entries = new List<Entry>();
            // A document without a logins array reads as no logins rather than as an error.
            foreach (var item in file.Logins ?? new())
            {
                // Items lacking an id, a non-empty user or a password, or with a malformed id, are
                // skipped silently. Because Write saves only the kept entries, skipped items
                // disappear from the file at the next Save or Remove.
                if (item is not null
                    && item.Id is { } itemId
                    && item.User is { Length: > 0 } itemUser
                    && item.Password is { } itemPassword
                    && WindowsLogin.IsId(itemId))
                {
                    // Ids are lowercased so Save's ordinal lookup matches. A missing description
                    // becomes empty, and a missing kept value stays the default DateTimeOffset.
                    entries.Add(new Entry(
                        new WindowsLogin(
                            itemId.ToLowerInvariant(),
                            itemUser,
                            item.Description ?? string.Empty,
                            item.Kept),
                        itemPassword));
                }
            }

            return entries;
        }
        catch (Exception error) when (
            error is CryptographicException or JsonException or NotSupportedException)
        {
            // Enciphered by another machine or another application, or of a
            // content no longer tracked whole: set aside at the next recording.
            throw Unreadable(error.Message, error);
        }
        finally
        {
            // The plaintext JSON is wiped whether parsing succeeded or threw.
            if (unsealed != null)
            {
                CryptographicOperations.ZeroMemory(unsealed);
            }
        }
    }

    /// <summary>An error reading the file of the logins, logged whole and
    /// made readable.</summary>
    private WindowsLoginStoreException Unreadable(string reason, Exception? inner)
    {
        // The log line names the file path; the exception message below carries only the reason.
        _log?.Invoke(
            $"The logins of Windows in '{FilePath}' cannot be read: {reason}");
        var converted = "The file of the logins cannot be read: " + reason;
        return inner is not null
            ? new WindowsLoginStoreException(converted, inner)
            : new WindowsLoginStoreException(converted);
    }

    /// <summary>The file that cannot be read is set aside, so a later saving
    /// does not obey a content it never took.</summary>
    /// <remarks>Best-effort: a move that fails is ignored.</remarks>
    private void SetAside()
    {
        // Only one aside copy exists: overwrite replaces any earlier ".unreadable" file with the
        // newest one.
        var aside = FilePath + ".unreadable";
        try
        {
            // A missing file throws FileNotFoundException, an IOException, so it is ignored like
            // any other failed move.
            File.Move(FilePath, aside, overwrite: true);
            _log?.Invoke(
                $"The file of the logins that cannot be read is set aside as '{aside}'; " +
                "the logins are kept anew");
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The file of the logins replaced by <paramref name="entries"/>,
    /// atomically and overwriting.</summary>
    private void Write(List<Entry> entries)
    {
        // This buffer holds every password in plaintext; it is wiped right after sealing, whether
        // Protect succeeds or throws.
        var plain = JsonSerializer.SerializeToUtf8Bytes(
            new LoginFile
            {
                Logins = entries.Select(entry => new LoginItem
                {
                    Id = entry.Login.Id,
                    User = entry.Login.User,
                    Description = entry.Login.Description,
                    Kept = entry.Login.Kept,
                    Password = entry.Password,
                }).ToList(),
            },
            Json);
        byte[] sealed_;
        try
        {
            sealed_ = _protector.Protect(plain);
        }
        catch (CryptographicException error)
        {
            // Only CryptographicException is wrapped; other exceptions from the protector pass
            // through unchanged.
            throw new WindowsLoginStoreException(
                "The logins could not be sealed: " + error.Message, error);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }

        try
        {
            WriteAtomically(sealed_);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
            // Writing failures are wrapped, so callers of Save and Remove catch a single exception
            // type for every store failure.
            throw new WindowsLoginStoreException(
                "The file of the logins could not be written: " + error.Message, error);
        }
    }

    /// <summary>One login with its password.</summary>
    private sealed record Entry(WindowsLogin Login, string Password);

    /// <summary>The content of the file of the logins.</summary>
    private sealed class LoginFile
    {
        /// <summary>
        /// Nullable, so a document without the array still deserializes and Read treats it as
        /// empty.
        /// </summary>
        public List<LoginItem>? Logins { get; set; }
    }

    /// <summary>One login of the file of the logins.</summary>
    private sealed class LoginItem
    {
        /// <summary>
        /// The string members are nullable so that Read can detect and skip items missing any of
        /// them.
        /// </summary>
        public string? Id { get; set; }

        public string? User { get; set; }

        public string? Description { get; set; }

        /// <summary>
        /// Not nullable: an item without this key gets the default DateTimeOffset instead of being
        /// skipped.
        /// </summary>
        public DateTimeOffset Kept { get; set; }

        public string? Password { get; set; }
    }
}
