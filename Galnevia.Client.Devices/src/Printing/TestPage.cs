namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// A page for a printer check.
/// </summary>
/// <param name="Name">A short label carried on the page.</param>
/// <param name="WidthMillimetres">The sheet width in millimetres.</param>
/// <param name="HeightMillimetres">The sheet height in millimetres.</param>
public sealed record TestPage(string Name, double WidthMillimetres, double HeightMillimetres);
