namespace Galnevia.Client.Sessions;

/// <summary>One fact on a session-bar detail line and how its color area paints it.</summary>
public readonly record struct BarValue(string Text, BarState State);
