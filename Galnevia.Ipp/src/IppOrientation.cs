namespace Galnevia.Ipp;

/// <summary>
/// The <c>orientation-requested</c> values a job can carry, numbered as IPP numbers them.
/// </summary>
public enum IppOrientation
{
    Portrait = 3,
    Landscape = 4,
    ReverseLandscape = 5,
    ReversePortrait = 6,
}
