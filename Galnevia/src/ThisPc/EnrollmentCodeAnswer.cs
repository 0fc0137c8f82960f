/*
 * Carries the host's answer to a request for an invitation code; Issued is true exactly when Code
 * is set.
 */
using Galnevia.Protocol;
using Galnevia.Transport;

namespace Galnevia.Client.ThisPc;

/// <summary>What the host is told when it asks for an invitation code.</summary>
internal sealed record EnrollmentCodeAnswer(
    string? Code,
    DateTimeOffset? ExpiresAt,
    EnrollmentCodeFailure Failure,
    string? Detail)
{
    /// <summary>Whether a code was issued.</summary>
    public bool Issued => Code is not null;

    /// <summary>
    /// Prints only Issued and Failure; the code, expiry and detail never reach the text.
    /// </summary>
    public override string ToString() => $"{nameof(EnrollmentCodeAnswer)} {{ Issued = {Issued}, Failure = {Failure} }}";
}
