/*
 * Declares the Windows sign-in request and its result; the request carries the password as raw
 * bytes and so compares and hashes them by content.
 */
using System;
using System.Buffers;
using System.Text.Json;

namespace Galnevia.Protocol.Session;

public sealed record WindowsSignInMessage(
    string User,
    ReadOnlyMemory<byte> Password
) : SessionMessage(SessionMessageType.WindowsSignIn)
{
    /// <summary>UTF-8 byte ceilings, enforced at decode so a hostile message can't allocate.</summary>
    public const int MaxUserBytes     = 256;
    public const int MaxPasswordBytes = 512;

    /// <summary>
    /// Compares the Password contents rather than the buffer identity, so equal bytes held in
    /// distinct arrays make equal requests.
    /// </summary>
    public bool Equals(WindowsSignInMessage? other)
        => other is not null && User == other.User && Password.Span.SequenceEqual(other.Password.Span);

    /// <summary>
    /// Hashes the password bytes, not the buffer, to stay consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(User);
        hash.AddBytes(Password.Span);
        return hash.ToHashCode();
    }

    public override WindowsSignInMessage Copy() => this with { };
}

/// <summary>The outcome of a Windows sign-in attempt, returned to the requesting Galnevia process.</summary>
public sealed record SignInResultMessage(
    WindowsSignInStatus Status,
    string Text
) : SessionMessage(SessionMessageType.SignInResult)
{
    public override SignInResultMessage Copy() => this with { };
}
