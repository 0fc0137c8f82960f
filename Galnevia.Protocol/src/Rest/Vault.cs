/*
 * Carries the vault sync exchange. A scan returns the head version and every item, a put asserts
 * the exact version it last saw, and a rejected put gets back the item's current state. Data stays
 * a raw JsonElement, so the relay can pass the payload through without knowing its shape;
 * VaultSshKey and VaultWindowsLogin are its typed forms. Each ToString override drops Data, so
 * logged records never show payloads.
 */
using System.Text.Json;

namespace Galnevia.Protocol.Rest;

/// <summary>
/// Wire format of the org-shared vault. The relay stores <c>Kind</c> and
/// <c>Data</c> encrypted under the org vault key, and never interprets them;
/// the <c>item</c> on <see cref="VaultItem"/> is the relay's opaque encrypted id.
/// </summary>
/// <param name="Id">The relay's encrypted item id: <c>pc-&lt;deviceId&gt;</c>, <c>ssh-&lt;keyId&gt;</c>, or <c>login-&lt;loginId&gt;</c>.</param>
/// <param name="Kind">Decrypted client-side: <c>"pc"</c>, <c>"ssh"</c>, or <c>"login"</c>.</param>
/// <param name="Version">Monotonic per-item, for per-item conflict resolution ("last write wins, keep both on conflict").</param>
/// <param name="Deleted">True if tombstoned; deleted items are kept so offline peers can learn of the deletion.</param>
/// <param name="Data">Per-<c>Kind</c> payload from data-model §3.1/§3.2 (null when deleted); e.g. the SSH payload's <c>privateKey</c> is an armored OpenSSH key, <c>created</c> is unix seconds. Encrypted client-side, opaque to the relay.</param>
/// <param name="UpdatedAt">When the write landed, set by the relay (authoritative).</param>
public sealed record VaultItem(
    string Id,
    string Kind,
    long Version,
    bool Deleted,
    JsonElement? Data,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Data is left out. UpdatedAt uses the round-trip O format, so it prints as an ISO 8601
    /// timestamp with its offset.
    /// </summary>
    public override string ToString() =>
        $"{nameof(VaultItem)} {{ Id = {Id}, Kind = {Kind}, Version = {Version}, Deleted = {Deleted}, UpdatedAt = {UpdatedAt:O} }}";
}

/// <summary>
/// A scan of the vault: the current head version and every item's state,
/// tombstones included. <c>GET /orgs/&lt;org&gt;/vault</c>.
/// </summary>
public sealed record VaultResponse(
    long Version,
    IReadOnlyList<VaultItem> Items);

/// <summary>
/// A guarded item write. <paramref name="Expected"/> is the exact current version:
/// 0 asserts the id is new. <paramref name="Data"/> is the Kind's payload.
/// </summary>
public sealed record VaultPutRequest(
    string Kind,
    long Expected,
    JsonElement Data)
{
    /// <summary>
    /// Data is omitted because it is the payload being written, such as a private key or a
    /// password.
    /// </summary>
    public override string ToString() =>
        $"{nameof(VaultPutRequest)} {{ Kind = {Kind}, Expected = {Expected} }}";
}

/// <summary>
/// A <c>412</c> (stale expected version) or <c>409</c> (id already exists at version
/// 0) response body: the rejection reason and the item's current state, so the
/// client can converge without guessing.
/// </summary>
/// <param name="Error">Short reason, e.g. <c>"stale version"</c> or <c>"exists"</c>.</param>
public sealed record VaultConflict(
    string Error,
    VaultItem Current)
{
    /// <summary>
    /// Current is printed through VaultItem's own override, so nesting it keeps Data out as well.
    /// </summary>
    public override string ToString() =>
        $"{nameof(VaultConflict)} {{ Error = {Error}, Current = {Current} }}";
}
