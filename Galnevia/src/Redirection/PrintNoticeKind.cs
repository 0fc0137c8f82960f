/*
 * What happened to one document sent through a lent printer: it started, printed, failed or was
 * stopped. NoticingPrinter reports them and SessionDeviceTexts words them.
 */
namespace Galnevia.Client.Redirection;

/// <summary>The kind of a print notice.</summary>
internal enum PrintNoticeKind
{
    /// <summary>The document is being printed.</summary>
    Started,

    /// <summary>The document was printed.</summary>
    Printed,

    /// <summary>The document was not printed; the notice carries why.</summary>
    Failed,

    /// <summary>Printing was cancelled.</summary>
    Stopped
}
