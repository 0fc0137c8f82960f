namespace Galnevia.Ipp;

/// <summary>
/// The <c>print-quality</c> values a job can carry, numbered as IPP numbers them.
/// </summary>
public enum IppPrintQuality
{
    Draft = 3,
    Normal = 4,
    High = 5,
}
