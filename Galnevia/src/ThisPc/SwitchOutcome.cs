namespace Galnevia.Client.ThisPc;

/// <summary>
/// what pressing the switch reported, and whether it failed.
/// </summary>
/// <param name="Done">whether everything the switch asked was done.</param>
/// <param name="Text">the message for the window.</param>
/// <param name="Failed">true when something threw.</param>
internal sealed record SwitchOutcome(bool Done, string Text, bool Failed = false);
