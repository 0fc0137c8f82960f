/*
 * Keeps two lists on each pc record: bindings of a key kid to an account, and accounts still
 * waiting for a key line to be taken off. Bind and QueueDetach add without doubles, Unbind and
 * ForgetDetach remove, and MoveToDetach turns a deleted key's bindings into waiting items. Every
 * remover ends with Compact, which sets an emptied list back to null. Kids and accounts match
 * ignoring case, while key lines match by identity only, so lines that differ only in name match.
 * SshRecordListConverter reads a list while skipping items that fail to read, and Normalize then
 * drops invalid, doubled and excess ones.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Ssh;

/// <summary>
/// Reads and changes what one pc record holds about the ssh keys on it: the keys
/// bound to its accounts and the accounts still to have a key taken off. A change
/// is the caller's to save.
/// </summary>
public static class SshPcRecords
{
    /// <summary>How many of either thing one Pc record can hold.</summary>
    public const int MaxPerPc = 64;

    /// <summary>The keys bound to accounts on this pc.</summary>
    public static IReadOnlyList<SshBinding> BindingsOf(ISshPcRecords pc)
    {
        ArgumentNullException.ThrowIfNull(pc);
        // A record whose list is null reads as empty. When the list is there, the record's own
        // list is given back.
        return pc.Ssh ?? [];
    }

    /// <summary>The accounts on this pc still to have a key taken off them.</summary>
    public static IReadOnlyList<SshPendingDetach> DetachOf(ISshPcRecords pc)
    {
        ArgumentNullException.ThrowIfNull(pc);
        return pc.SshDetach ?? [];
    }

    /// <summary>Binds a key to an account on this pc; false when it already was.</summary>
    public static bool Bind(ISshPcRecords pc, string keyId, string user)
    {
        ArgumentNullException.ThrowIfNull(pc);
        ArgumentException.ThrowIfNullOrEmpty(keyId);
        ArgumentNullException.ThrowIfNull(user);
        // Created on first use; Compact sets it back to null once it is emptied.
        pc.Ssh ??= [];
        // Both the kid and the account are matched ignoring case, so binding the same pair again
        // in another case returns false.
        if (pc.Ssh.Any(binding => Same(binding, keyId, user))) return false;
        pc.Ssh.Add(new SshBinding { Key = keyId, User = user });
        return true;
    }

    /// <summary>
    /// Takes a key off this pc, account by account: just the one when an account
    /// is given, all of them when not.
    /// </summary>
    public static bool Unbind(ISshPcRecords pc, string keyId, string? user = null)
    {
        ArgumentNullException.ThrowIfNull(pc);
        ArgumentException.ThrowIfNullOrEmpty(keyId);
        // With user null every account of the key is removed. A record with no list removes
        // nothing, and the result is false.
        var removed = pc.Ssh?.RemoveAll(binding =>
            string.Equals(binding.Key, keyId, StringComparison.OrdinalIgnoreCase)
            && (user is null || string.Equals(binding.User, user, StringComparison.OrdinalIgnoreCase))) ?? 0;
        Compact(pc);
        return removed > 0;
    }

    /// <summary>
    /// Puts an account on the list of ones still to have a key taken off them.
    /// False when it is already on the list.
    /// </summary>
    public static bool QueueDetach(ISshPcRecords pc, string user, string publicKey)
    {
        ArgumentNullException.ThrowIfNull(pc);
        ArgumentNullException.ThrowIfNull(user);
        // Only the identity of the line is stored, so two lines for one key with different names
        // are queued once.
        if (!SshPublicKeyLine.TryParse(publicKey, out var line))
            throw new ArgumentException("Not a public key line.", nameof(publicKey));
        pc.SshDetach ??= [];
        if (pc.SshDetach.Any(pending => Same(pending, user, line.Identity))) return false;
        pc.SshDetach.Add(new SshPendingDetach { User = user, PublicKey = line.Identity });
        return true;
    }

    /// <summary>
    /// Takes off the waiting list the ones that are done, matched by account and
    /// by key identity. Returns how many were taken off.
    /// </summary>
    public static int ForgetDetach(ISshPcRecords pc, IEnumerable<SshPendingDetach> done)
    {
        ArgumentNullException.ThrowIfNull(pc);
        ArgumentNullException.ThrowIfNull(done);
        // Copied once so that done is enumerated a single time rather than once for every waiting
        // item.
        var gone = done.ToList();
        // Matched by account ignoring case and by key identity, so a done item whose line carries
        // another name still clears the waiting one.
        var removed = pc.SshDetach?.RemoveAll(pending => gone.Any(one => SamePending(one, pending))) ?? 0;
        Compact(pc);
        return removed;
    }

    /// <summary>
    /// Takes one key off every pc it is on, queues the accounts that had it so
    /// the pc is still asked to let each of them go next time, and forgets the
    /// binding. Returns how many accounts were on the key, across every pc.
    /// </summary>
    public static int MoveToDetach(IEnumerable<ISshPcRecords> pcs, SshKeyEntry key)
    {
        ArgumentNullException.ThrowIfNull(pcs);
        ArgumentNullException.ThrowIfNull(key);
        var accounts = 0;
        foreach (var pc in pcs)
        {
            // Collected first, because Unbind below removes from the same list.
            var held = BindingsOf(pc).Where(binding =>
                string.Equals(binding.Key, key.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var binding in held)
            {
                // A key whose line cannot be read queues nothing, but its accounts are still
                // counted and unbound. E.g. a key on root and admin of one pc and on root of
                // another gives 3.
                if (SshPublicKeyLine.TryParse(key.PublicKey, out _))
                    QueueDetach(pc, binding.User, key.PublicKey);
                accounts++;
            }
            // All of the key's bindings on this pc go at once, after each has been queued.
            if (held.Count > 0) Unbind(pc, key.Id);
        }
        return accounts;
    }

    /// <summary>
    /// Cleans up what a loaded record holds: drops what is invalid or doubled and
    /// keeps up to the limit of each.
    /// </summary>
    public static void Normalize(ISshPcRecords pc)
    {
        ArgumentNullException.ThrowIfNull(pc);
        var bindings = new List<SshBinding>();
        foreach (var binding in pc.Ssh ?? [])
        {
            // A binding needs a kid and an account; of doubles, the first one wins.
            if (binding is null || !SshKeyBank.IsId(binding.Key) || !IsAccount(binding.User)) continue;
            // The limit is checked after the double check, so once 64 are kept every later binding
            // is dropped.
            if (bindings.Any(one => Same(one, binding.Key, binding.User)) || bindings.Count >= MaxPerPc) continue;
            bindings.Add(binding);
        }
        var detach = new List<SshPendingDetach>();
        foreach (var pending in pc.SshDetach ?? [])
        {
            if (pending is null || !IsAccount(pending.User)) continue;
            // Waiting items whose line cannot be read are dropped. Kept ones are rebuilt with only
            // the identity of their line.
            if (!SshPublicKeyLine.TryParse(pending.PublicKey, out var line)) continue;
            if (detach.Any(one => Same(one, pending.User, line.Identity)) || detach.Count >= MaxPerPc) continue;
            detach.Add(new SshPendingDetach { User = pending.User, PublicKey = line.Identity });
        }
        // Both lists are replaced with new ones, and Compact then turns an empty one into null.
        pc.Ssh = bindings;
        pc.SshDetach = detach;
        Compact(pc);
    }

    /// <summary>
    /// Whether this can be an account name: not blank, and no more than 256 bytes
    /// in UTF-8.
    /// </summary>
    internal static bool IsAccount(string? user) =>
        !string.IsNullOrWhiteSpace(user) && System.Text.Encoding.UTF8.GetByteCount(user) <= 256;

    /// <summary>
    /// Sets empty lists to null, so that a record with none of these keeps no
    /// trace of them.
    /// </summary>
    static void Compact(ISshPcRecords pc)
    {
        if (pc.Ssh is { Count: 0 }) pc.Ssh = null;
        if (pc.SshDetach is { Count: 0 }) pc.SshDetach = null;
    }

    /// <summary>
    /// Kid and account are both compared ignoring case.
    /// </summary>
    static bool Same(SshBinding binding, string keyId, string user) =>
        string.Equals(binding.Key, keyId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(binding.User, user, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// identity comes in already reduced; only the stored line is reduced here, then compared
    /// ordinally.
    /// </summary>
    static bool Same(SshPendingDetach pending, string user, string identity) =>
        string.Equals(pending.User, user, StringComparison.OrdinalIgnoreCase)
        && KeyIdentity(pending.PublicKey) == identity;

    /// <summary>
    /// Both lines are reduced first; a line that cannot be parsed is compared as it stands.
    /// </summary>
    static bool SamePending(SshPendingDetach one, SshPendingDetach other) =>
        string.Equals(one.User, other.User, StringComparison.OrdinalIgnoreCase)
        && KeyIdentity(one.PublicKey) == KeyIdentity(other.PublicKey);

    /// <summary>
    /// The part of a key line that says which key it is, so lines with different
    /// names compare as the same key. A line that cannot be read as a key is kept
    /// as it is.
    /// </summary>
    static string KeyIdentity(string line) =>
        SshPublicKeyLine.TryParse(line, out var parsed) ? parsed.Identity : line;
}

/// <summary>
/// Reads a list of records one by one, leaving out any that cannot be read, and
/// writes it back as an array.
/// </summary>
public sealed class SshRecordListConverter<T> : JsonConverter<List<T>>
    where T : class
{
    public override List<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole value is read into a document first, so a bad item can be skipped without
        // losing the reader's place.
        using var reading = JsonDocument.ParseValue(ref reader);
        var records = new List<T>();
        // Anything other than an array gives an empty list rather than an error.
        if (reading.RootElement.ValueKind != JsonValueKind.Array) return records;
        foreach (var one in reading.RootElement.EnumerateArray())
        {
            try
            {
                // An item read as null is left out, and a JsonException drops only the item that
                // raised it.
                if (one.Deserialize<T>(options) is { } record) records.Add(record);
            }
            catch (JsonException)
            {
                // What itself cannot be read is set aside.
            }
        }
        return records;
    }

    public override void Write(Utf8JsonWriter writer, List<T> value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);
        writer.WriteStartArray();
        // Each record is written with the same options the list is written with.
        foreach (var record in value) JsonSerializer.Serialize(writer, record, options);
        writer.WriteEndArray();
    }
}
