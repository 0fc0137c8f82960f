/*
 * The refusal of a print job for a reason the user can be told: the document, the printer or the
 * budget said no. The text is written for the session's notice, lower case and without a final
 * full stop, and WindowsPrinter passes it on as the job's outcome.
 */
namespace Galnevia.Client.Devices.Printing;

/// <summary>A print job turned away, with the words that say why.</summary>
internal sealed class PrintRefusedException(string text) : Exception(text)
{
    /// <summary>Why the job was refused, as the user reads it.</summary>
    public string Text { get; } = text;
}
