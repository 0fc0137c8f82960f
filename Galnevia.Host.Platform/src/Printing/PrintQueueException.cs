/*
 * Carries a failed print-queue operation's outcome and raw code alongside its message, so a catch
 * can branch on the outcome instead of parsing text.
 */
namespace Galnevia.Host.Platform.Printing;

/// <summary>A print-queue operation that failed, with its outcome and raw code.</summary>
public sealed class PrintQueueException : Exception
{
    public PrintQueueException(PrintQueueOutcome outcome, int code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Outcome = outcome;
        Code = code;
    }

    public PrintQueueException(PrintQueueResult result, Exception? innerException = null)
        : this(result.Outcome, result.Code, result.Message, innerException)
    {
    }

    public PrintQueueOutcome Outcome { get; }

    public int Code { get; }
}
