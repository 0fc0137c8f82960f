/*
 * Turns the SessionMode enum into the fixed strings a session report carries as its Mode, and
 * rejects any enum value that has no string.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Protocol.Reports;

/// <summary>The wire values of <see cref="SessionReport.Mode"/>. The strings are
/// frozen; <see cref="Of"/> guards against a renamed enum drifting from the wire.</summary>
public static class SessionModes
{
    public const string Hidden = "hidden";
    public const string Open = "open";

    /// <summary>
    /// Example: SessionMode.Open returns "open", while an integer cast to SessionMode that matches
    /// neither member throws.
    /// </summary>
    public static string Of(SessionMode mode) => mode switch
    {
        SessionMode.Hidden => Hidden,
        SessionMode.Open => Open,
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown session mode."),
    };
}
