/*
 * Turns decrypted secret bodies into typed records by kind, compares them, and merges a local body
 * with a remote one against their common ancestor. Read is the single entry point: it deserializes
 * with the shared REST options, rejects bodies that lack required fields, and normalizes link
 * sets. Same, IsEmptyLinks, Canonical and Merge all call Read first and fall back to raw JSON when
 * a body is unreadable. Link sets merge field by field through MergeLinks and MergeSets, while SSH
 * keys and Windows logins merge as whole bodies.
 */
namespace Galnevia.Client.Core.Vault;

using System.Linq;
using System.Text.Json;
using Galnevia.Protocol.Rest;

/// <summary>Reads, compares and merges decrypted secret bodies by kind.</summary>
internal static class VaultData
{
    /// <summary>
    /// Only these three kinds are handled by Read, so any other kind reads as null, and Merge then
    /// returns the remote body.
    /// </summary>
    public static bool IsKnownKind(string kind) => kind is "ssh-key" or "windows-login" or "pc-links";

    /// <summary>The kind implied by an id's fixed prefix — no store row required (ssh-/login-/pc-).</summary>
    public static string? KindOfId(string id)
        => id.StartsWith("ssh-", StringComparison.Ordinal) ? "ssh-key"
            : id.StartsWith("login-", StringComparison.Ordinal) ? "windows-login"
            : id.StartsWith("pc-", StringComparison.Ordinal) ? "pc-links"
            : null;

    /// <summary>
    /// Returns null rather than throwing for a non-object body, an unknown kind, malformed JSON or
    /// a missing required field, so callers treat all of these alike as unreadable.
    /// </summary>
    public static object? Read(string kind, JsonElement data)
    {
        if (data.ValueKind != JsonValueKind.Object)
            return null;
        try
        {
            switch (kind)
            {
                case "ssh-key":
                    return JsonSerializer.Deserialize<VaultSshKey>(data, RestJson.Options) is { Name: not null, PublicKey: not null, PrivateKey: not null } key ? key : null;
                case "windows-login":
                    return JsonSerializer.Deserialize<VaultWindowsLogin>(data, RestJson.Options) is { User: not null, Password: not null, Description: not null } login ? login : null;
                case "pc-links":
                    // Any JSON object is accepted here, and Normalize then turns missing lists
                    // into empty ones.
                    return JsonSerializer.Deserialize<VaultPcLinks>(data, RestJson.Options) is { } links ? Normalize(links) : null;
                default:
                    return null;
            }
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Two readable bodies are compared as records, so property order and whitespace do not matter.
    /// If either side is unreadable, the raw JSON texts must match exactly.
    /// </summary>
    public static bool Same(string kind, JsonElement first, JsonElement second)
        => Read(kind, first) is { } left && Read(kind, second) is { } right ? SameRecord(left, right) : first.GetRawText() == second.GetRawText();

    /// <summary>
    /// An unreadable body is never reported as empty, because the pattern fails on null.
    /// </summary>
    public static bool IsEmptyLinks(JsonElement data)
        => Read("pc-links", data) is VaultPcLinks { Login: null, Refused: null, Ssh.Count: 0, SshDetach.Count: 0 };

    /// <summary>True when this SSH key's local body has an empty private half while its
    /// reference holds a non-empty one.</summary>
    public static bool LacksPrivatePart(string kind, JsonElement local, JsonElement reference)
        => kind == "ssh-key"
        && Read(kind, local) is VaultSshKey mine
        && Read(kind, reference) is VaultSshKey theirs
        && mine.PrivateKey.Length == 0
        && theirs.PrivateKey.Length > 0;

    /// <summary>
    /// Link sets are re-serialized in normalized form, so equal sets give identical JSON. Other
    /// bodies are cloned so the result outlives its source document.
    /// </summary>
    public static JsonElement Canonical(string kind, JsonElement data)
        => kind == "pc-links" && Read(kind, data) is VaultPcLinks links ? Serialize(links) : data.Clone();

    public static JsonElement Merge(string kind, JsonElement? ancestor, JsonElement local, JsonElement remote)
    {
        var mine = Read(kind, local);
        var theirs = Read(kind, remote);
        // An unreadable side yields to the other. When both are unreadable, the remote wins
        // because the local side is checked first.
        if (mine is null)
            return remote;
        if (theirs is null)
            return local;
        // A missing or unreadable ancestor leaves before null, which MergeLinks and the whole-body
        // rule below both treat as having no common base.
        var before = ancestor is { } base_ ? Read(kind, base_) : null;
        switch (kind)
        {
            case "pc-links":
                return Serialize(MergeLinks((VaultPcLinks)mine, (VaultPcLinks)theirs, before as VaultPcLinks));
            // A placeholder body yields to the remote one that holds the private half.
            case "ssh-key" when LacksPrivatePart(kind, local, remote):
                return remote;
            case "ssh-key":
            case "windows-login":
                // Local wins only when an ancestor exists and local differs from it. Otherwise
                // remote wins, so with no ancestor a conflict goes to the remote. For example,
                // ancestor A, local B and remote C give B.
                return before is not null && !SameRecord(mine, before) ? local : remote;
            default:
                return local;
        }
    }

    /// <summary>Keys and detachment marks merge as sets against the ancestor: an item a side
    /// added is kept, an item a side removed stays removed. Login and refusal go to the side
    /// that changed them.</summary>
    private static VaultPcLinks MergeLinks(VaultPcLinks local, VaultPcLinks remote, VaultPcLinks? ancestor)
    {
        var hasAncestor = ancestor is not null;
        // With an ancestor, the side that changed the login wins. Without one, a set login
        // beats an empty one, the remote first.
        string? login = hasAncestor
            ? string.Equals(local.Login, ancestor!.Login, StringComparison.Ordinal) ? remote.Login : local.Login
            : string.IsNullOrEmpty(remote.Login) ? local.Login : remote.Login;
        // A missing ancestor acts as an empty one, so every item on either side counts as added
        // and the sets simply union.
        var before = ancestor ?? new(null, null, [], []);
        // A standing refusal merges like login: the side that changed it wins; with no ancestor
        // the remote's refusal wins when it has one.
        var refusal = hasAncestor
            ? Equals(local.Refused, before.Refused) ? remote.Refused : local.Refused
            : remote.Refused ?? local.Refused;
        return Normalize(new VaultPcLinks(
            login,
            refusal,
            MergeSets(before.Ssh, local.Ssh, remote.Ssh),
            MergeSets(before.SshDetach, local.SshDetach, remote.SshDetach)));
    }

    /// <summary>
    /// Returns remote plus what local added, minus what local removed, matching items by their own
    /// equality. For example, ancestor {a,b}, local {b,c} and remote {a,b,d} give {b,d,c}. Result
    /// order is unspecified, and Normalize sorts it afterwards.
    /// </summary>
    private static System.Collections.Generic.List<T> MergeSets<T>(
        System.Collections.Generic.IReadOnlyList<T> ancestor,
        System.Collections.Generic.IReadOnlyList<T> local,
        System.Collections.Generic.IReadOnlyList<T> remote)
    {
        var before = new System.Collections.Generic.HashSet<T>(ancestor);
        var here = new System.Collections.Generic.HashSet<T>(local);
        var combined = new System.Collections.Generic.HashSet<T>(remote);
        combined.UnionWith(here.Where(item => !before.Contains(item)));
        combined.ExceptWith(before.Where(item => !here.Contains(item)));
        return combined.ToList();
    }

    /// <summary>
    /// Windows logins are compared with Kept reset to its default, so bodies that differ only in
    /// Kept count as the same. Other kinds use their own Equals.
    /// </summary>
    private static bool SameRecord(object first, object second)
        => first is VaultPcLinks mine && second is VaultPcLinks theirs
            ? SameLinks(mine, theirs)
            : first is VaultWindowsLogin mineLogin && second is VaultWindowsLogin theirsLogin
                ? mineLogin with { Kept = default } == theirsLogin with { Kept = default }
                : first.Equals(second);

    /// <summary>Ordered equality — the records were already normalized on read.</summary>
    private static bool SameLinks(VaultPcLinks first, VaultPcLinks second)
        => string.Equals(first.Login, second.Login, StringComparison.Ordinal)
        && Equals(first.Refused, second.Refused)
        && first.Ssh.SequenceEqual(second.Ssh)
        && first.SshDetach.SequenceEqual(second.SshDetach);

    /// <summary>
    /// A blank login becomes null, null lists become empty, entries missing a required field are
    /// dropped, and duplicates are removed. The rest is sorted in ordinal order so that SameLinks
    /// can compare sequences directly.
    /// </summary>
    private static VaultPcLinks Normalize(VaultPcLinks links)
        => new(
            string.IsNullOrEmpty(links.Login) ? null : links.Login,
            // A refusal without a login is no refusal at all.
            links.Refused is { Login: not null } set ? set : null,
            [.. (links.Ssh ?? [])
                .Where(binding => binding is not null && binding.Key is not null && binding.User is not null)
                .Distinct()
                .OrderBy(binding => binding.Key, StringComparer.Ordinal)
                .ThenBy(binding => binding.User, StringComparer.Ordinal)],
            [.. (links.SshDetach ?? [])
                .Where(detach => detach is not null && detach.User is not null && detach.PublicKey is not null)
                .Distinct()
                .OrderBy(detach => detach.User, StringComparer.Ordinal)
                .ThenBy(detach => detach.PublicKey, StringComparer.Ordinal)]);

    /// <summary>
    /// Serializing by the runtime type writes the record's own properties rather than those of
    /// object.
    /// </summary>
    private static JsonElement Serialize(object model)
        => JsonSerializer.SerializeToElement(model, model.GetType(), RestJson.Options);
}
