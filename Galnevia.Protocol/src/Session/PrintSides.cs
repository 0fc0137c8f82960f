namespace Galnevia.Protocol.Session;

/// <summary>Which sides of each sheet the printer prints on.</summary>
public enum PrintSides : byte
{
    /// <summary>One side.</summary>
    OneSided = 1,

    /// <summary>Both sides, turned along the long side.</summary>
    TwoSidedLongEdge = 2,

    /// <summary>Both sides, turned along the short side.</summary>
    TwoSidedShortEdge = 3
}
