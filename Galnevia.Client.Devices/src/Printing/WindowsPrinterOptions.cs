/*
 * Holds init-only limits for printing one remote job, each starting from a public default constant
 * so a caller sets only what differs. Nothing is checked when a value is set or copied with a
 * with-expression; only Validate rejects bad values. Validate must run before the limits are
 * trusted. OutputFile, Budget and Log stay null unless given.
 */
using System;
using System.IO;

namespace Galnevia.Client.Devices.Printing;

/// <summary>The knobs on how a page is turned into a picture and how long one may wait.</summary>
public sealed record WindowsPrinterOptions
{
    /// <summary>The largest document, in bytes, a printer may ask us to read.</summary>
    public const long DefaultMaxDocumentBytes = 256L * 1024 * 1024;

    /// <summary>The most pages one document may ask for.</summary>
    public const int DefaultMaxPages = 300;

    /// <summary>The longest a page may be, on either side, in millimetres.</summary>
    public const int DefaultMaxPageSideMillimetres = 2000;

    /// <summary>The shortest a page may be, on either side, in millimetres.</summary>
    public const int DefaultMinPageSideMillimetres = 10;

    /// <summary>The most memory the picture of one page may take.</summary>
    public const long DefaultMaxBitmapBytes = 40L * 1024 * 1024;

    /// <summary>The finest resolution a page may be rendered at, in dots per inch.</summary>
    public const int DefaultMaxRenderDpi = 300;

    /// <summary>The longest one page may take to draw.</summary>
    public static TimeSpan DefaultPageTimeout { get; } = TimeSpan.FromSeconds(30);

    /// <summary>The longest a job may take before it is abandoned.</summary>
    public static TimeSpan DefaultJobTimeout { get; } = TimeSpan.FromMinutes(10);

    /// <summary>The file the output is written to, or <see langword="null"/> for none.</summary>
    public string? OutputFile { get; init; }

    /// <summary>The largest document, in bytes, a printer may ask us to read.</summary>
    public long MaxDocumentBytes { get; init; } = DefaultMaxDocumentBytes;

    /// <summary>The most pages one document may ask for.</summary>
    public int MaxPages { get; init; } = DefaultMaxPages;

    /// <summary>The longest a page may be, on either side, in millimetres.</summary>
    public int MaxPageSideMillimetres { get; init; } = DefaultMaxPageSideMillimetres;

    /// <summary>The shortest a page may be, on either side, in millimetres.</summary>
    public int MinPageSideMillimetres { get; init; } = DefaultMinPageSideMillimetres;

    /// <summary>The most memory the picture of one page may take.</summary>
    public long MaxBitmapBytes { get; init; } = DefaultMaxBitmapBytes;

    /// <summary>The finest resolution a page may be rendered at, in dots per inch.</summary>
    public int MaxRenderDpi { get; init; } = DefaultMaxRenderDpi;

    /// <summary>The longest one page may take to draw.</summary>
    public TimeSpan PageTimeout { get; init; } = DefaultPageTimeout;

    /// <summary>The longest a job may take before it is abandoned.</summary>
    public TimeSpan JobTimeout { get; init; } = DefaultJobTimeout;

    /// <summary>The print budget pages are counted against, if any.</summary>
    public PrintBudget? Budget { get; init; }

    /// <summary>Somewhere to write a line of log, if anywhere.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>
    /// Checks run in order and the first failure throws, so a caller sees one problem at a time;
    /// Budget and Log are never checked.
    /// </summary>
    internal void Validate()
    {
        // A path must be fully qualified, so relative and drive-relative ones such as C:job.pdf
        // fail. Device-namespace prefixes fail. A trailing separator, as in C:\out\, leaves an
        // empty file name and fails. Wildcards fail. C:\out\job.pdf passes.
        if (OutputFile is { } file &&
            (!Path.IsPathFullyQualified(file) ||
             file.StartsWith(@"\\.\", StringComparison.Ordinal) ||
             file.StartsWith(@"\\?\", StringComparison.Ordinal) ||
             Path.GetFileName(file).Length == 0 ||
             file.AsSpan().IndexOfAny('*', '?') >= 0))
        {
            throw new ArgumentException("The output file is the full path of a file.", nameof(OutputFile));
        }

        // Zero or negative sizes are rejected; the default is 268,435,456 bytes.
        if (MaxDocumentBytes < 1)
        {
            throw new ArgumentException("The largest document is at least one byte.", nameof(MaxDocumentBytes));
        }

        // The floor is one page, so zero can never be used to mean no limit.
        if (MaxPages < 1)
        {
            throw new ArgumentException("At least one page must be allowed.", nameof(MaxPages));
        }

        // Equal bounds pass, so Min 10 and Max 10 allow only 10 mm sides; a bad minimum is still
        // reported under MaxPageSideMillimetres.
        if (MinPageSideMillimetres < 1 || MaxPageSideMillimetres < MinPageSideMillimetres)
        {
            throw new ArgumentException("The sides of a page are at least 1 mm, and the longest is not shorter than the shortest.", nameof(MaxPageSideMillimetres));
        }

        // A limit of 1024 passes and 1023 throws; the default is 41,943,040 bytes.
        if (MaxBitmapBytes < 1024)
        {
            throw new ArgumentException("The picture of a page may take at least a kilobyte.", nameof(MaxBitmapBytes));
        }

        // The floor is read from DefaultMinPageSideMillimetres, 10, so changing that constant also
        // moves the lowest accepted dpi.
        if (MaxRenderDpi < DefaultMinPageSideMillimetres)
        {
            throw new ArgumentException("The resolution is at least 10 dpi.", nameof(MaxRenderDpi));
        }

        // Both timeouts share one check, so a zero or negative JobTimeout is reported under
        // PageTimeout's name too.
        if (PageTimeout <= TimeSpan.Zero || JobTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentException("The times are positive.", nameof(PageTimeout));
        }
    }
}
