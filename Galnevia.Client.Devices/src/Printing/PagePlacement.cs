using System.Drawing;

namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// Where a page goes on the printable area of a sheet, and how near the sheet it is kept.
/// </summary>
/// <param name="Destination">Device units, inside the printable area.</param>
/// <param name="Rotated">Printed turned a quarter, because more of it fits that way.</param>
/// <param name="Scale">
/// How many device units one device unit of the page is, measured across the page rather than the
/// sheet. Below one when the page cannot be shown at full size.
/// </param>
internal readonly record struct PagePlacement(Rectangle Destination, bool Rotated, double Scale);
