/*
 * Keeps a persistent map from device id to host signing identity and applies trust on first use.
 * The first identity seen for an id is recorded, and later ones are compared with it. Every public
 * operation takes the in-process lock, then the companion lock file for other processes, then
 * loads the whole JSON file. It changes the map in memory and, if anything changed, rewrites the
 * whole file through AtomicFile. Load treats a missing file as an empty store and refuses a
 * malformed one with InvalidDataException; Save writes the one format Load accepts.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace Galnevia.Crypto;

/// <summary>
/// The client side of host trust: the host signing identity each device id has been paired with
/// before. The identity pinned the first time a device id connects is what every later
/// connection must still be signed with, so that anyone claiming the same id cannot take over
/// its trust.
/// </summary>
/// <remarks>
/// The file is one small JSON document: a version and an object mapping device ids to their
/// identities. A leading byte order mark is skipped, duplicate properties are refused, and a
/// text with any defect is refused rather than half-read. The file is always rewritten whole,
/// with the ids in ordinal order.
/// </remarks>
public sealed class PinnedHostStore
{
    /// <summary>The most characters a device id may have.</summary>
    public const int MaxDeviceIdLength = 256;

    /// <summary>
    /// Load accepts only this version number; a file with any other version is refused, not
    /// migrated.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Bounds both what Load reads and what Save writes, so every file Save produces can be loaded
    /// back.
    /// </summary>
    private const int MaxFileSize = 4 * 1024 * 1024;
    private const string VersionProperty = "version";
    private const string HostsProperty = "hosts";

    // Appended to the store's path to name the companion file the lock is taken on.
    private const string LockSuffix = ".lock";

    /// <summary>
    /// Stripped before parsing, so a file re-saved by an editor that adds a byte order mark still
    /// loads.
    /// </summary>
    private static ReadOnlySpan<byte> Utf8ByteOrderMark => [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// Serializes threads of this process; it and the file lock are held across a whole load,
    /// change and save.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly TimeSpan _lockTimeout;

    // How long another process may hold the store before this call gives up. A pin file is one
    // small read and rewrite, so ten seconds is far more than a healthy lock is ever held for.
    private static readonly TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The path is made absolute, since it is also what the lock file is named after.</summary>
    public PinnedHostStore(string path)
        : this(path, lockTimeout: DefaultLockTimeout) { }

    internal PinnedHostStore(string path, TimeSpan lockTimeout)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Resolved once, so a later change of working directory moves neither the store nor its
        // lock file.
        Path = System.IO.Path.GetFullPath(path);
        LockPath = Path + LockSuffix;
        _lockTimeout = lockTimeout;
    }

    /// <summary>The file this store persists to.</summary>
    public string Path { get; }

    /// <summary>The companion file whose exclusive lock serializes every access.</summary>
    internal string LockPath { get; }

    /// <summary>
    /// Checks a host's signing identity for a device id: <see cref="PinCheckResult.FirstUse"/>
    /// records the identity, <see cref="PinCheckResult.Match"/> finds it already pinned, and
    /// <see cref="PinCheckResult.Mismatch"/> finds a different identity under <paramref name="deviceId"/>
    /// and changes nothing.
    /// </summary>
    /// <remarks>
    /// Read and write happen in one locked section, so another process cannot pin a different
    /// identity for this id between the check and its record.
    /// </remarks>
    public PinCheckResult Check(string deviceId, IdentityPublicKey hostIdentity)
    {
        CheckPinnableDeviceId(deviceId);
        ArgumentNullException.ThrowIfNull(hostIdentity);

        // Every method takes the thread lock first and the file lock second, so the two are always
        // taken in the same order.
        lock (_gate)
        using (EnterFileLock(createDirectory: true)!)
        {
            // The file is reread inside the locks on every call, so a pin another process wrote
            // just before is seen.
            Dictionary<string, IdentityPublicKey> hosts = Load();
            if (hosts.TryGetValue(deviceId, out IdentityPublicKey? pinned))
            {
                // A mismatch returns without writing, so an unexpected identity never overwrites a
                // pin; only Replace does that.
                return pinned.Equals(hostIdentity) ? PinCheckResult.Match : PinCheckResult.Mismatch;
            }

            // First use is saved before returning, still inside both locks.
            hosts.Add(deviceId, hostIdentity);
            Save(hosts);
            return PinCheckResult.FirstUse;
        }
    }

    /// <summary>
    /// The identity pinned for a device id. Read-only: a miss creates nothing, not even the
    /// store's directory.
    /// </summary>
    public bool TryGet(string deviceId, [NotNullWhen(true)] out IdentityPublicKey? hostIdentity)
    {
        // Only null or empty is refused here, not the length and surrogate rules: a lookup stores
        // nothing, and an id that could never be pinned simply misses.
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        lock (_gate)
        using (EnterFileLock(createDirectory: false)!)
        {
            // When EnterFileLock returned null, the using block has nothing to dispose and Load
            // finds no file, so this returns false without creating anything.
            return Load().TryGetValue(deviceId, out hostIdentity);
        }
    }

    /// <summary>
    /// Pins an identity for a device id, in place of whatever was pinned. Accepting a changed
    /// host identity must be a deliberate decision of the caller, never a default. Replacing an
    /// id's own identity with itself still rewrites the store.
    /// </summary>
    public void Replace(string deviceId, IdentityPublicKey hostIdentity)
    {
        CheckPinnableDeviceId(deviceId);
        ArgumentNullException.ThrowIfNull(hostIdentity);

        lock (_gate)
        using (EnterFileLock(createDirectory: true)!)
        {
            Dictionary<string, IdentityPublicKey> hosts = Load();
            // The indexer adds the id or overwrites its pin, so Replace also serves as a first
            // pin.
            hosts[deviceId] = hostIdentity;
            Save(hosts);
        }
    }

    /// <summary>
    /// Forgets a device id's pin. Returns false with nothing written when there was no pin.
    /// </summary>
    public bool Remove(string deviceId)
    {
        // As in TryGet, a missing directory gives no lock and an empty map, so this returns false
        // without creating the directory.
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        lock (_gate)
        using (EnterFileLock(createDirectory: false)!)
        {
            Dictionary<string, IdentityPublicKey> hosts = Load();
            // Removing an id that is not pinned leaves the file unrewritten.
            if (!hosts.Remove(deviceId))
            {
                return false;
            }

            Save(hosts);
            return true;
        }
    }

    /// <summary>
    /// Holds the companion file's lock for the calling process, or returns null when the
    /// directory does not exist and <paramref name="createDirectory"/> is false (so a reader creates
    /// nothing). Cross-process only; the in-process <see cref="Lock"/> serializes threads.
    /// </summary>
    private SafeFileHandle? EnterFileLock(bool createDirectory)
    {
        // Null or empty only when Path has no directory part; the lock is then taken without any
        // directory check.
        string? directory = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(directory))
        {
            if (createDirectory)
            {
                // Writers need the directory before locking, since the lock file sits beside the
                // store; readers never create it.
                Directory.CreateDirectory(directory);
            }
            else if (!Directory.Exists(directory))
            {
                return null;
            }
        }

        try
        {
            // _lockTimeout, ten seconds by default, bounds the wait for another process holding
            // the store.
            return AtomicFile.Lock(LockPath, _lockTimeout);
        }
        catch (DirectoryNotFoundException) when (!createDirectory)
        {
            // The directory went away after the check. A reader then sees an empty store.
            return null;
        }
    }

    /// <summary>
    /// The current contents, or none when the file does not exist yet. A document with any
    /// defect is an error rather than something half-read: trust must not rest on half a file.
    /// </summary>
    private Dictionary<string, IdentityPublicKey> Load()
    {
        // Ordinal, the same comparison Save sorts with, so ids that differ only in case are
        // distinct pins.
        var hosts = new Dictionary<string, IdentityPublicKey>(StringComparer.Ordinal);

        byte[] bytes;
        // Capped at MaxFileSize, the same limit Save enforces.
        try { bytes = AtomicFile.Read(Path, MaxFileSize, requireOwnerOnly: true); }
        // A store that does not exist yet is not a defect: it is a store with no pins.
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return hosts;
        }

        try
        {
            ReadOnlyMemory<byte> json = bytes;
            if (json.Span.StartsWith(Utf8ByteOrderMark))
            {
                json = json[Utf8ByteOrderMark.Length..];
            }

            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowDuplicateProperties = false,
            });

            JsonElement root = document.RootElement;
            // Extra root properties are ignored, but version must be a JSON number that reads as
            // the integer 1 and hosts must be an object; a version written as the string "1" is
            // refused.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(VersionProperty, out JsonElement version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out int versionNumber)
                || versionNumber != FormatVersion
                || !root.TryGetProperty(HostsProperty, out JsonElement entries)
                || entries.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }

            foreach (JsonProperty entry in entries.EnumerateObject())
            {
                // Each entry needs a nonempty name and a string value that
                // IdentityPublicKey.TryParse accepts; one bad entry rejects the whole file instead
                // of being skipped, and a repeated name is refused by the parser and by TryAdd.
                if (entry.Name.Length == 0
                    || entry.Value.ValueKind != JsonValueKind.String
                    || !IdentityPublicKey.TryParse(entry.Value.GetString(), out IdentityPublicKey? key)
                    || !hosts.TryAdd(entry.Name, key))
                {
                    throw Invalid();
                }
            }

            return hosts;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Only parser and element-access failures are wrapped here; the InvalidDataException
            // from Invalid() above matches neither type and leaves as it is.
            throw Invalid(ex);
        }
    }

    /// <summary>
    /// Writes the complete file, the device ids in ordinal order.
    /// </summary>
    private void Save(Dictionary<string, IdentityPublicKey> hosts)
    {
        // Built fully in memory first, so the size check runs before anything touches the disk.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber(VersionProperty, FormatVersion);
            writer.WriteStartObject(HostsProperty);
            // Sorted ordinally, so the same pins always serialize to the same bytes, whatever the
            // dictionary's internal order.
            foreach (var (deviceId, key) in hosts.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                // Each identity is stored as the text ToBase64 gives, and Load passes that text to
                // IdentityPublicKey.TryParse.
                writer.WriteString(deviceId, key.ToBase64());
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // Refused before writing: a store that would pass 4 MiB keeps its old file, and the new
        // pin is not recorded.
        if (buffer.Length > MaxFileSize)
        {
            throw new InvalidOperationException($"'{Path}' cannot hold any more pinned hosts.");
        }

        string? directory = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // GetBuffer returns the stream's internal array, which can be longer than the content, so
        // only the first Length bytes are written.
        AtomicFile.Write(Path, buffer.GetBuffer().AsSpan(0, (int)buffer.Length),
                         ownerOnly: true);
    }

    private static void CheckPinnableDeviceId(string deviceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceId);
        // Counts UTF-16 code units, so an id of 256 characters may take more UTF-8 bytes.
        if (deviceId.Length > MaxDeviceIdLength)
        {
            throw new ArgumentException($"A device id is at most {MaxDeviceIdLength} characters long.",
                                        nameof(deviceId));
        }

        if (!IsWellFormed(deviceId))
        {
            throw new ArgumentException("A device id must be well-formed text, without unpaired surrogates.",
                                        nameof(deviceId));
        }
    }

    // Without this, a lone surrogate from one input and its replacement from another would
    // encode to the same bytes and pin the same identity for two different ids.
    private static bool IsWellFormed(string text)
    {
        for (int index = 0; index < text.Length; ++index)
        {
            if (char.IsHighSurrogate(text[index]))
            {
                if (++index == text.Length || !char.IsLowSurrogate(text[index]))
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(text[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Keeps the parser's exception as the inner one when there is one; the store's file is never
    /// written on this path.
    /// </summary>
    private InvalidDataException Invalid(Exception? inner = null) =>
        new($"'{Path}' is not a valid pinned host store. It is left untouched; repair or remove it by hand.", inner);
}
