namespace Galnevia.Client.Devices.Printing;

/// <summary>The document's pages, read one at a time and on demand.</summary>
internal interface IPageSource
{
    /// <summary>How many pages the document holds, in document order.</summary>
    int PageCount { get; }

    /// <summary>Whether page <paramref name="index"/> is landscape.</summary>
    bool IsLandscape(int index);

    /// <summary>
    /// Returns the image of page <paramref name="index"/> for a sheet of the given geometry.
    /// </summary>
    PageImage GetImage(int index, SheetGeometry sheet);
}
