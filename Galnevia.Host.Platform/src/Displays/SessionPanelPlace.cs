namespace Galnevia.Host.Platform.Displays;

/// <summary>Where the panel window sits, and where the back button is inside it.</summary>
internal readonly record struct SessionPanelPlace(PixelRect Window, PixelRect Button);

/// <summary>A notice shown in the panel, and whether it is a warning.</summary>
public readonly record struct SessionPanelNotice(bool Warning, string Text);
