namespace Galnevia.Client.UI;

/// <summary>
/// What kind of thing a banner at the top of a window is saying, so it can be coloured to
/// match.
/// </summary>
internal enum BannerKind
{
    /// <summary>A pause.</summary>
    Paused,

    /// <summary>The host ended the session.</summary>
    Ended,

    /// <summary>Anything else that needs an accent.</summary>
    Info,

    /// <summary>No picture on a window that should have one.</summary>
    Stalled
}
