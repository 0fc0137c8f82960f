namespace Galnevia.Host.Service.Keyboard;

/// <summary>
/// A keyboard layout, named both the way Windows names it and the way Galnevia's table names it.
/// </summary>
/// <param name="Klid">The layout's identifier in Windows.</param>
/// <param name="LayoutFile">The layout file, for example <c>KBDFR.DLL</c>.</param>
/// <param name="LayoutId">The layout id, for example <c>0000040C</c>, when there is one.</param>
/// <param name="GalneviaId">The layout id Galnevia's table names it by, when the table names it at all.</param>
/// <param name="GalneviaTable">The table the Galnevia side was looked up in.</param>
public sealed record KeyboardLayoutKey(string Klid, string LayoutFile, string? LayoutId, int? GalneviaId, string GalneviaTable);
