/*
 * Keeps one account's vault state, and separately the items kept apart for each other account, as
 * JSON that the injected protector seals and WriteAtomically puts into the cache's folder. Save
 * sorts the state's items by id, seals and writes them, and only then writes the plain account
 * file beside them. Load and LoadLeft both go through Read, which reports a file that is not there
 * as Missing and every other failure as Unreadable with a warning. One lock, _gate, is held around
 * each file read and write. Only the private Stored classes reach disk, so rows are converted to
 * and from them on every save and load.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace Galnevia.Client.Core.Vault;

/// <summary>
/// One row of the vault <b>as this client knows it</b>: a current item carries its plaintext document; a deletion
/// carries no document at all, because a deletion stores none. Immutable, and <see cref="Data" /> is a defensive
/// copy a caller may keep.
/// </summary>
public sealed record VaultBase(string Id, string Kind, long Version, bool Deleted, JsonElement? Data)
{
    /// <summary>
    /// Leaves Data out, so logging a row never prints the document it carries.
    /// </summary>
    public override string ToString() => $"VaultBase {{ Id = {Id}, Kind = {Kind}, Version = {Version}, Deleted = {Deleted} }}";
}

/// <summary>
/// What is known about one account's vault: the current version of every item this client has carried over, what
/// each of those items was last changed to, and whether the obsolete client data has been cleared once. An item
/// given to a <b>different</b> account is not kept in this state: such an item is kept apart.
/// </summary>
public sealed class VaultCacheState
{
    /// <summary>Every item this account has, keyed by id.</summary>
    public Dictionary<string, VaultBase> Items { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The account these items belong to. <b>Immutable once constructed</b>: a mutable account could be moved to
    /// another account's name while <see cref="Version" />, <see cref="Items" />, <see cref="Migrated" /> and
    /// <see cref="ClearPending" /> all belonged to the old one.
    /// </summary>
    public string Account { get; }

    /// <exception cref="ArgumentException">
    /// Thrown when account is null or empty: an unnamed state has no account, and there is no file name a save
    /// could be written under.
    /// </exception>
    public VaultCacheState(string account)
    {
        // Throws ArgumentNullException for null and ArgumentException for an empty name. Load
        // checks the stored account for emptiness first, so a file can never make this throw.
        ArgumentException.ThrowIfNullOrEmpty(account);
        Account = account;
    }

    /// <summary>The change count this state is current to.</summary>
    public long Version { get; set; }

    /// <summary>Whether the obsolete client data has been cleared for this account, once.</summary>
    public bool Migrated { get; set; }

    /// <summary>
    /// Whether the obsolete client data has been asked to be cleared, <b>but has not been confirmed</b>. The clear
    /// is a request the server may refuse, so this says the question has been put, and must be asked again if it
    /// has not been answered.
    /// </summary>
    public bool ClearPending { get; set; }
}

/// <summary>
/// The result of <see cref="VaultCache.Load" />: what was read, and what that means. Never <c>null</c>.
/// </summary>
public readonly record struct VaultCacheLoad(VaultCacheStatus Status, VaultCacheState? State);

/// <summary>
/// One item the client is <b>currently the author of</b> that has nothing to do with the account the file is
/// named for, kept apart.
/// </summary>
public sealed record VaultLeftItem(string Id, string Kind, JsonElement Data, VaultBase Base)
{
    /// <summary>
    /// Leaves out Data and Base, so logging an item prints only its identity.
    /// </summary>
    public override string ToString() => $"VaultLeftItem {{ Id = {Id}, Kind = {Kind} }}";
}

/// <summary>
/// What <see cref="VaultCache.LoadLeft" /> saw on disk. The same split as the rest of the knowledge: an account with
/// nothing kept apart for it is not the same answer as an unreadable file.
/// </summary>
public readonly record struct VaultLeftLoad(VaultCacheStatus Status, IReadOnlyList<VaultLeftItem> Items);

/// <summary>
/// What <b>this client</b> knows of the vault, kept in a protected file beside the client's identity. It holds
/// every item this client has carried over for the account the file is named for, and the <b>current</b> document
/// of each of them. An item that has nothing to do with that account is kept apart, in its own file per account,
/// because an item given to one account proves nothing about another.
/// </summary>
public sealed partial class VaultCache
{
    /// <summary>
    /// Every sibling name is derived from this one: with the default, AccountPath becomes
    /// "vault.account" in the same folder.
    /// </summary>
    public const string DefaultFileName = "vault.bin";

    /// <summary>
    /// The scope the cache's bytes are sealed to.
    /// </summary>
    public const string Entropy = "Galnevia.Vault.v1";

    /// <summary>The cache file's prefix for the items it is giving away.</summary>
    private const string LeftPrefix = "vault-left-";

    /// <summary>
    /// The format this client reads and writes. Its own number, and a different one from the vault's own: this is
    /// this client's cache and nobody else's format.
    /// </summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// The largest cache file this client reads; a larger one is refused rather than loaded.
    /// </summary>
    private const int MaxFileSize = 16 * 1024 * 1024;

    /// <summary>
    /// The longest account name the account file is believed with.
    /// </summary>
    private const int MaxAccountLength = 256;

    private static readonly TimeSpan ReplaceTimeout = TimeSpan.FromSeconds(2);

    /// <summary>The delay between attempts to read a cache that cannot be opened.</summary>
    private static readonly TimeSpan ReadRetryTime = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// WhenWritingNull leaves out the null Data of deleted rows instead of writing "data": null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Serialises every read and write of the cache's files: two readers of the same file could otherwise miss each other's edit.</summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// The same instance seals every write in WriteProtected and opens every read in Read.
    /// </summary>
    private readonly ISecretProtector _protector;

    /// <summary>What is said about a cache that was found but could not be used. Silent if null.</summary>
    private readonly Action<string>? _warn;

    /// <param name="path">
    /// The cache file. Null or empty uses <see cref="DefaultPath" />. Parameterised so that a test can work in a
    /// directory of its own without repointing the user's real store.
    /// </param>
    /// <param name="protector">
    /// The protection for the cache's bytes. Null uses the per-user protection for
    /// <see cref="Entropy" />, with its key kept in the cache's folder.
    /// </param>
    /// <param name="warn">
    /// What to say about each cache that was there but could not be used. Null says nothing.
    /// </param>
    public VaultCache(string? path = null, ISecretProtector? protector = null, Action<string>? warn = null)
    {
        // Fixing the full path here means a later change of working directory cannot move the
        // cache, AccountPath or LeftPath.
        FilePath = Path.GetFullPath(string.IsNullOrEmpty(path) ? DefaultPath : path);
        // Folder is derived from FilePath, so FilePath must be assigned on the line above before
        // this runs.
        _protector = protector ?? SecretProtectors.For(Entropy, Folder, "state.key");
        _warn = warn;
    }

    /// <summary>The cache file under <see cref="ClientIdentity.DefaultDirectory" />: a user may have an identity per profile, and the cache must not mix them.</summary>
    public static string DefaultPath => Path.Combine(ClientIdentity.DefaultDirectory, DefaultFileName);

    public string FilePath { get; }

    /// <summary>
    /// The file the account is written under, <b>in the open</b> and beside the cache. It is written after the
    /// cache on purpose. Not a secret - it is a name the account already printed.
    /// </summary>
    public string AccountPath => Path.Combine(Folder, Path.GetFileNameWithoutExtension(FilePath) + ".account");

    /// <summary>
    /// Empty when the path has no directory part; Path.Combine then gives just the file name.
    /// </summary>
    private string Folder => Path.GetDirectoryName(FilePath) ?? string.Empty;

    /// <summary>
    /// The file the items kept apart for one account are written under. One file per account, so giving an
    /// account away deletes exactly one file. The name is made from the account; it is never what the account is.
    /// </summary>
    public string LeftPath(string account)
    {
        // An empty account would otherwise produce the shared name "vault-left-.bin".
        ArgumentException.ThrowIfNullOrEmpty(account);
        // Example: "alice" gives "vault-left-alice.bin", while "a.b" gives "vault-left-" followed
        // by 64 hex digits and ".bin".
        return Path.Combine(Folder, LeftPrefix + FileSafe(account) + ".bin");
    }

    /// <summary>
    /// What this client knows of the vault. A cache that is missing, of another version, or cannot be opened gives
    /// <b>no state</b>, and every caller must treat that as a client with nothing. The status is there so the
    /// caller knows whether it can say <b>why</b>; it is never anything to <i>proceed</i> on.
    /// </summary>
    public VaultCacheLoad Load()
    {
        using Lock.Scope _ = _gate.EnterScope();

        (VaultCacheStatus status, StoredDocument? doc) = Read<StoredDocument>(FilePath, "The cache of the vault");
        // Missing and Unreadable are passed on unchanged with no state; Read has already warned
        // about an Unreadable file.
        if (status != VaultCacheStatus.Ok)
        {
            return new VaultCacheLoad(status, null);
        }

        VaultCacheState? state;
        // A document of another format version, with no account or with no items array is reported
        // as Unreadable and warned about, never as Missing.
        if (doc is not null && doc.Version == FormatVersion && !string.IsNullOrEmpty(doc.Account) && doc.Items is not null)
        {
            // Account was checked as non-empty just above, so this constructor cannot throw.
            state = new VaultCacheState(doc.Account!)
            {
                Version = doc.VaultVersion,
                Migrated = doc.Migrated,
                ClearPending = doc.ClearPending
            };
            foreach (StoredItem stored in doc.Items)
            {
                // One bad entry discards the whole cache instead of returning the other rows, so a
                // caller never gets a partial state.
                if (stored is null || string.IsNullOrEmpty(stored.Id) || string.IsNullOrEmpty(stored.Kind))
                {
                    Warn("The cache of the vault", null);
                    return new VaultCacheLoad(VaultCacheStatus.Unreadable, null);
                }
                // If an id appears twice, the later entry wins. A deleted row drops any Data it
                // was stored with, and a live row gets a cloned element that the row owns.
                state.Items[stored.Id] = new VaultBase(stored.Id, stored.Kind, stored.Version, stored.Deleted,
                    stored.Deleted ? null : stored.Data?.Clone());
            }
        }
        else
        {
            Warn("The cache of the vault", null);
            return new VaultCacheLoad(VaultCacheStatus.Unreadable, null);
        }

        // Only a fully validated state reaches this return, so Ok always comes with a non-null
        // State.
        return new VaultCacheLoad(VaultCacheStatus.Ok, state);
    }

    /// <summary>
    /// The account named in the account file, or <c>null</c> when that file cannot be read, is empty, is longer
    /// than <see cref="MaxAccountLength" /> or holds a control character.
    /// </summary>
    public string? ReadAccount()
    {
        try
        {
            // Trim removes a trailing newline, so a file holding "bob\n" reads as "bob". A missing
            // file throws FileNotFoundException, an IOException, and gives null below.
            string account = File.ReadAllText(AccountPath, Encoding.UTF8).Trim();
            // Accepts 1 to 256 characters after trimming. A name with an embedded control
            // character, such as a line break inside it, gives null.
            return account.Length is > 0 and <= MaxAccountLength
                && account.All(letter => !char.IsControl(letter))
                ? account
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the cache with the same protection and the same atomicity as the profile, and then the account file
    /// beside it.
    /// </summary>
    public void Save(VaultCacheState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Takes a snapshot of the state now. Ordinal sorting makes the same state always serialise
        // in the same order; for example "B" sorts before "a".
        var document = new StoredDocument
        {
            Version = FormatVersion,
            Account = state.Account,
            VaultVersion = state.Version,
            Migrated = state.Migrated,
            ClearPending = state.ClearPending,
            Items = state.Items.Values.OrderBy(item => item.Id, StringComparer.Ordinal).Select(ToStored).ToList()
        };

        // The cache before the account, and this order is DELIBERATE. The two cannot be written together
        // atomically - a shutdown between the two calls separates them whichever order they are in. The order
        // decides which of the two can say TOO MUCH afterwards.
        WriteProtected(FilePath, document);

        // Written only AFTER the cache it speaks for has gone down: a shutdown between the two then leaves the
        // account still naming something already true.
        using Lock.Scope _ = _gate.EnterScope();
        // Encoding.UTF8.GetBytes writes no byte-order mark, and ReadAccount reads the text back
        // with Trim. _gate is taken only after WriteProtected has returned, so the two writes are
        // not under one hold.
        WriteAtomically(AccountPath, Encoding.UTF8.GetBytes(state.Account));
    }

    /// <summary>
    /// Writes the client's own items for <b>one other account</b>, in the same way <see cref="Save" /> writes this
    /// one's: the same folder, the same protection, the same atomic replace.
    /// <para>
    /// There is no lock here, and there must not be one: <see cref="WriteProtected" /> takes it itself, and the
    /// lock is not reentrant.
    /// </para>
    /// </summary>
    public void SaveLeft(string account, IReadOnlyList<VaultLeftItem> items)
    {
        ArgumentException.ThrowIfNullOrEmpty(account);
        ArgumentNullException.ThrowIfNull(items);

        // The account is written inside the document as well as into the file name, because a
        // hashed file name cannot give the account back; LoadLeft compares the two.
        var document = new StoredLeftDocument
        {
            Version = FormatVersion,
            Account = account,
            Items = items.Select(item => new StoredLeftItem
            {
                Id = item.Id,
                Kind = item.Kind,
                Data = item.Data,
                Base = item.Base is null ? null : ToStored(item.Base)
            }).ToList()
        };
        // LeftPath validates the account again and maps it to its own file, so saving for one
        // account never touches another's.
        WriteProtected(LeftPath(account), document);
    }

    /// <summary>
    /// What the client kept apart for one account. Missing, of another version, or unusable all give no items,
    /// and an account whose items were kept apart and then lost is an account the client knows nothing about.
    /// </summary>
    public VaultLeftLoad LoadLeft(string account)
    {
        using Lock.Scope _ = _gate.EnterScope();
        (VaultCacheStatus status, StoredLeftDocument? doc) = Read<StoredLeftDocument>(LeftPath(account), "The items kept apart for an account of the vault");
        // Even a missing file gives an empty list rather than null, so callers can enumerate the
        // result without checking.
        if (status != VaultCacheStatus.Ok)
        {
            return new VaultLeftLoad(status, Array.Empty<VaultLeftItem>());
        }

        // Requires an ordinal match with the stored account, so a file whose contents name a
        // different account is refused as Unreadable.
        if (doc is null || doc.Version != FormatVersion || doc.Items is null || !string.Equals(doc.Account, account, StringComparison.Ordinal))
        {
            Warn("The items kept apart for an account of the vault", null);
            return new VaultLeftLoad(VaultCacheStatus.Unreadable, Array.Empty<VaultLeftItem>());
        }

        List<VaultLeftItem> loaded = new();
        foreach (StoredLeftItem? stored in doc.Items)
        {
            // A JSON document without a data property leaves Data as the default element, whose
            // ValueKind is Undefined, so this check rejects it too.
            if (stored is null || string.IsNullOrEmpty(stored.Id) || string.IsNullOrEmpty(stored.Kind)
                || stored.Data.ValueKind != JsonValueKind.Object)
            {
                Warn("The items kept apart for an account of the vault", null);
                return new VaultLeftLoad(VaultCacheStatus.Unreadable, Array.Empty<VaultLeftItem>());
            }
            VaultBase? @base = null;
            // A base without an id or kind is dropped and the item is kept with no base. A bad
            // item, by contrast, fails the whole file.
            if (stored.Base is not null && !string.IsNullOrEmpty(stored.Base.Id) && !string.IsNullOrEmpty(stored.Base.Kind))
            {
                StoredItem b = stored.Base;
                @base = new VaultBase(b.Id, b.Kind, b.Version, b.Deleted, b.Deleted ? null : b.Data?.Clone());
            }
            // Clone gives the loaded item an element of its own, which stays valid after the
            // deserialised document is gone.
            loaded.Add(new VaultLeftItem(stored.Id, stored.Kind, stored.Data.Clone(), @base));
        }
        return new VaultLeftLoad(VaultCacheStatus.Ok, loaded);
    }

    /// <summary>
    /// Forgets one account's items, and nothing else - of any account or of this client's.
    /// </summary>
    public void DeleteLeft(string account)
    {
        using Lock.Scope _ = _gate.EnterScope();
        try
        {
            // File.Delete does nothing for a file that is not there. The catch turns a missing
            // folder into a no-op too, and any other IO failure reaches the caller.
            File.Delete(LeftPath(account));
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    /// <summary>
    /// Data is dropped for deletions, so the Json options leave it out of the file. Load then gives
    /// deleted rows null Data whatever was written.
    /// </summary>
    private static StoredItem ToStored(VaultBase item) => new()
    {
        Id = item.Id,
        Kind = item.Kind,
        Version = item.Version,
        Deleted = item.Deleted,
        Data = item.Deleted ? null : item.Data
    };

    /// <summary>An account name longer than 80 characters, or with anything other than ASCII letters, digits, '-' and '_', becomes the lower-case hex of its SHA-256 hash; any other name is used as it is.</summary>
    private static string FileSafe(string account)
    {
        // The hex form is always 64 characters. Example: "team_7" is kept as it is, but "team 7"
        // (with a space) and any name over 80 characters are hashed.
        return account.Length > 80 || !account.All(letter => char.IsAsciiLetterOrDigit(letter) || letter is '-' or '_')
            ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))).ToLowerInvariant()
            : account;
    }

    /// <summary>
    /// Said when a cache was there and could not be used, with the kind of failure when there was one.
    /// </summary>
    private void Warn(string what, Exception? exception)
    {
        // Only the exception's type name is included, never its message. An example warning is
        // "The cache of the vault cannot be read (InvalidDataException)."
        _warn?.Invoke(exception is null
            ? what + " holds nothing this client can use."
            : what + " cannot be read (" + exception.GetType().Name + ").");
    }

    /// <summary>
    /// Reads one of the cache's files once and believes it. A file that is not there is reported as
    /// <see cref="VaultCacheStatus.Missing" /> and said nothing about, because a client that has never been run has
    /// none: everything else both said something.
    /// </summary>
    private (VaultCacheStatus Status, T? Document) Read<T>(string path, string what) where T : class
    {
        byte[] raw;
        try
        {
            raw = ReadFileOnce(path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Both exceptions derive from IOException, so this filter must come before the next
            // one, or a missing file would be reported as Unreadable.
            return (VaultCacheStatus.Missing, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // InvalidDataException covers ReadFileOnce's refusals: a bad size, or a file that
            // shrank during the read.
            Warn(what, exception);
            return (VaultCacheStatus.Unreadable, null);
        }

        byte[]? plain = null;
        try
        {
            // A failed unprotect and malformed JSON both end in the catch below as Unreadable.
            plain = _protector.Unprotect(raw);
            T? document = JsonSerializer.Deserialize<T>(plain, Json);
            // Deserialize gives null when the JSON is the literal null, which is treated as
            // unusable rather than empty.
            if (document is null)
            {
                Warn(what, null);
                return (VaultCacheStatus.Unreadable, null);
            }
            return (VaultCacheStatus.Ok, document);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every failure except running out of memory becomes Unreadable with a warning.
            Warn(what, exception);
            return (VaultCacheStatus.Unreadable, null);
        }
        finally
        {
            if (plain is not null)
            {
                // Runs on success and on every failure path, so the decrypted bytes are always
                // overwritten with zeros before returning.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    /// <summary>
    /// Serialises one of the cache's documents, protects it and writes it atomically under the lock; the plaintext
    /// is cleared afterwards.
    /// </summary>
    private void WriteProtected(string path, object document)
    {
        // Serialising by runtime type writes each document's own properties. The same options as
        // Read keep names and null handling symmetric.
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(document, document.GetType(), Json);
        try
        {
            // Sealing happens outside _gate; only the file write itself holds the lock.
            byte[] protectedBytes = _protector.Protect(plain);
            using Lock.Scope _ = _gate.EnterScope(); WriteAtomically(path, protectedBytes);
        }
        finally
        {
            // Zeroes the plaintext even when Protect or the write throws.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Puts a file of the cache in place whole or not at all, readable by its owner only; the folder is made when
    /// it is missing.
    /// </summary>
    private static void WriteAtomically(string path, byte[] content)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
        {
            ClientPaths.CreateDirectory(folder);
        }

        Galnevia.Crypto.AtomicFile.Write(path, content, overwrite: true, ownerOnly: true);
    }

    /// <summary>
    /// Reads a cache file's bytes <b>once, through a handle opened for the one read they are taken in</b>, and
    /// asks the handle rather than the path for its size, so the size that bounds the read is the size of the file
    /// being read. An empty file, or one over <see cref="MaxFileSize" />, is refused before anything is read.
    /// </summary>
    private static byte[] ReadFileOnce(string path)
    {
        using SafeFileHandle handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // The length comes from the open handle, not the path, so it is the length of the file
        // being read.
        long length = RandomAccess.GetLength(handle);
        // The limit is 16 × 1024 × 1024 = 16,777,216 bytes. A file one byte larger is refused, and
        // so is an empty file.
        if (length > MaxFileSize | length is 0)
        {
            throw new InvalidDataException("The cache file has a size no cache file has.");
        }
        // The cast cannot overflow, because the length was just limited to 16 MiB.
        byte[] bytes = new byte[(int)length];
        for (int read = 0; read < bytes.Length;)
        {
            // RandomAccess.Read may return fewer bytes than asked for, so the loop reads on from
            // offset read until the buffer is full.
            int n = RandomAccess.Read(handle, bytes.AsSpan(read), read);
            // A read returning zero means end of file before the length seen above, so the file
            // shrank while it was open.
            if (n == 0)
            {
                throw new InvalidDataException("The cache file changed while it was being read.");
            }
            read += n;
        }
        return bytes;
    }

    /// <summary>
    /// The on-disk shape of the account's cache. Load rejects the document unless its Version is 1,
    /// its Account is non-empty and its Items is present.
    /// </summary>
    private sealed class StoredDocument
    {
        public int Version { get; set; }

        public long VaultVersion { get; set; }

        public bool Migrated { get; set; }

        public bool ClearPending { get; set; }

        /// <summary>
        /// Nullable so that an absent items array can be told apart from an empty one; Load refuses
        /// the absent one.
        /// </summary>
        public List<StoredItem>? Items { get; set; }

        /// <summary>
        /// The empty default means a document without an account property fails Load's check
        /// instead of naming an empty account.
        /// </summary>
        public string Account { get; set; } = string.Empty;
    }

    private sealed class StoredItem
    {
        public long Version { get; set; }

        public bool Deleted { get; set; }

        /// <summary>
        /// Nullable because deleted rows are written without it.
        /// </summary>
        public JsonElement? Data { get; set; }

        public string Id { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;
    }

    /// <summary>
    /// The on-disk shape of one account's kept-apart items, checked by LoadLeft against the
    /// requested account.
    /// </summary>
    private sealed class StoredLeftDocument
    {
        public int Version { get; set; }

        public List<StoredLeftItem>? Items { get; set; }

        public string Account { get; set; } = string.Empty;
    }

    private sealed class StoredLeftItem
    {
        /// <summary>
        /// Not nullable: a missing property becomes the Undefined element, which LoadLeft rejects
        /// as not being an object.
        /// </summary>
        public JsonElement Data { get; set; }

        /// <summary>
        /// Optional; LoadLeft turns a missing or unusable base into a null Base on the loaded item.
        /// </summary>
        public StoredItem? Base { get; set; }

        public string Id { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;
    }
}
