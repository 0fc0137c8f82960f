/*
 * The values a diagnostic recording works from: which capture a stream's frames come from, one
 * stream's track as the recorder sees it, and the session the recording belongs to. The session
 * carries callbacks rather than values, so HostDiagnosticCapture can ask them again while it
 * records and notice when a track or the speaker is no longer the one it started with.
 */
using Galnevia.Protocol;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime;

/// <summary>
/// The capture a stream's frames come from, with its rebuild and loss counts when it was asked:
/// two identities are equal only for the same capture object with the same counts, so a rebuilt
/// or lost capture is another source.
/// </summary>
/// <param name="Source">The capture object itself, compared by reference.</param>
/// <param name="Rebuilds">How many times the capture had been rebuilt.</param>
/// <param name="Losses">How many times the capture had been lost.</param>
public sealed record DiagnosticSourceIdentity(object Source, int Rebuilds, int Losses)
{
    /// <inheritdoc/>
    public bool Equals(DiagnosticSourceIdentity? other)
        => other is not null && ReferenceEquals(Source, other.Source) && Rebuilds == other.Rebuilds && Losses == other.Losses;

    /// <inheritdoc/>
    public override int GetHashCode()
        => HashCode.Combine(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Source), Rebuilds, Losses);
}

/// <summary>One stream as a diagnostic recording takes it: its id, its picture size and its source.</summary>
/// <param name="Id">The stream's id.</param>
/// <param name="Width">The width of the pictures it sends.</param>
/// <param name="Height">The height of the pictures it sends.</param>
/// <param name="Source">The capture its frames come from.</param>
internal readonly record struct DiagnosticTrack(byte Id, int Width, int Height, DiagnosticSourceIdentity Source);

/// <summary>The session a diagnostic recording belongs to, and what the recording may ask of it.</summary>
/// <param name="Id">The session.</param>
/// <param name="Mode">The session's mode, which decides whether the indicator can be shown.</param>
/// <param name="Active">Whether the session still takes a recording.</param>
/// <param name="Tracks">The session's tracks now; null when any stream cannot give one.</param>
/// <param name="Speaker">The speaker whose sound is recorded, or null.</param>
/// <param name="RequestKeyframes">Asks every stream of the session for a keyframe.</param>
/// <param name="Send">Sends a state message to the client; false when it could not be sent.</param>
internal sealed record DiagnosticSession(
    SessionId Id,
    SessionMode Mode,
    Func<bool> Active,
    Func<DiagnosticTrack[]?> Tracks,
    Func<object?> Speaker,
    Action RequestKeyframes,
    Func<DiagnosticStateMessage, bool> Send);
