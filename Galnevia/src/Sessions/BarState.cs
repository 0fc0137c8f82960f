/*
 * The colours a session-bar value paints itself in, ranked from no judgement to real trouble.
 * SessionBarRules decides them from measured figures and Worst folds several into one.
 */
namespace Galnevia.Client.Sessions;

/// <summary>How a bar value, the dot or a tip row is coloured.</summary>
public enum BarState
{
    /// <summary>No judgement: nothing measured yet, or a plain fact.</summary>
    Neutral,

    /// <summary>The figure is where it should be.</summary>
    Good,

    /// <summary>An agreed lower rate with nothing holding it down: not trouble.</summary>
    Limited,

    /// <summary>Below what it should be, but still working.</summary>
    Lowered,

    /// <summary>Real trouble.</summary>
    Bad
}
