/*
 * One-byte document formats of a print job: PDF, XPS and PWG raster.
 */
namespace Galnevia.Protocol.Session;

public enum PrintJobFormat : byte
{
    Pdf = 1,
    Xps = 2,
    PwgRaster = 3
}
