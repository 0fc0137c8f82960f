/*
 * Declares session records for tunnel flow-control credit, SSH access grants and the SSH key
 * attach, detach, list and reply messages, each passing its own type tag to the SessionMessage
 * base. Only the key reply holds a byte buffer, so it alone replaces record equality and hashing
 * with content-based versions.
 */
using System;
using System.Buffers;
using System.Text.Json;

namespace Galnevia.Protocol.Session;

/// <summary>
/// Bytes is a uint, so one credit can grant up to 4,294,967,295 bytes, and TunnelId, a ushort,
/// ranges over 0 to 65,535.
/// </summary>
public sealed record TunnelWindowMessage(
    ushort TunnelId,
    uint Bytes
) : SessionMessage(SessionMessageType.TunnelWindow)
{
    public override TunnelWindowMessage Copy() => this with { };
}

public sealed record SshAccessMessage(
    string User,
    string PublicKey
) : SessionMessage(SessionMessageType.SshAccess)
{
    public override SshAccessMessage Copy() => this with { };
}

/// <summary>
/// The fleet console's add-key request (M26): Galnevia appends <paramref name="PublicKey"/> to
/// the system administrators' authorized-keys file, then answers with
/// <see cref="SshKeysMessage"/>.
/// </summary>
public sealed record SshKeyAttachMessage(
    string PublicKey
) : SessionMessage(SessionMessageType.SshKeyAttach)
{
    public override SshKeyAttachMessage Copy() => this with { };
}

/// <summary>
/// The fleet console's remove-key request (M26): Galnevia drops the matching authorized-keys
/// line owned by <paramref name="User"/> — admin and standard alike — then answers with
/// <see cref="SshKeysMessage"/>.
/// </summary>
public sealed record SshKeyDetachMessage(
    string User,
    string PublicKey
) : SessionMessage(SessionMessageType.SshKeyDetach)
{
    public override SshKeyDetachMessage Copy() => this with { };
}

/// <summary>
/// Galnevia's authoritative answer to an M26 request: the outcome, the target's message and the
/// regenerated listing — one round trip reconciles the console.
/// </summary>
public sealed record SshKeysMessage(
    SshKeysStatus Status,
    string User,
    string Text,
    ReadOnlyMemory<byte> Keys
) : SessionMessage(SessionMessageType.SshKeys)
{
    /// <summary>Byte ceiling, enforced at decode so a hostile or wrong-way listing can't allocate.</summary>
    public const int MaxKeysBytes = 4096;

    /// <summary>
    /// Default record equality would compare Keys as a ReadOnlyMemory, which matches only views of
    /// the same buffer; SequenceEqual compares the contents, so two replies with identical bytes in
    /// separate arrays are equal.
    /// </summary>
    public bool Equals(SshKeysMessage? other)
        => other is not null && Status == other.Status && User == other.User &&
           Text == other.Text && Keys.Span.SequenceEqual(other.Keys.Span);

    /// <summary>
    /// Hashes Keys by content so that equal replies hash alike; HashCode seeds randomly per
    /// process, so these values must not be stored across runs.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Status);
        hash.Add(User);
        hash.Add(Text);
        hash.AddBytes(Keys.Span);
        return hash.ToHashCode();
    }

    public override SshKeysMessage Copy() => this with { };
}

/// <summary>
/// Another session's SSH-key listing request (M27): Galnevia replies with one
/// <see cref="SshKeysMessage"/> — read-only, so the inspection is unprivileged and any peer of
/// the guarded family may ask. <see cref="Flags"/> bit 0 adds each key's <c>SHA256:</c>
/// fingerprint in the reply's <c>Text</c>.
/// </summary>
public sealed record SshKeyListMessage(
    byte Flags
) : SessionMessage(SessionMessageType.SshKeyList)
{
    public override SshKeyListMessage Copy() => this with { };
}
