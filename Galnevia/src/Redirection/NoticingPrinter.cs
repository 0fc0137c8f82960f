/*
 * Wraps another printer and forwards its name, capabilities, Failed event, printing and disposal
 * to it. Around each print it tells the listener Started first and then exactly one of Finished,
 * Failed or Stopped. The job's own result or exception passes back to the caller unchanged, and a
 * listener that throws is ignored.
 */
using Galnevia.Client.Core.Devices;
using Galnevia.Protocol.Session;
namespace Galnevia.Client.Redirection;

/// <summary>
/// A printer that reports each document to a listener as it starts, finishes, fails or is 
/// stopped. Announcing the result may not fail the job underneath it.
/// </summary>
internal sealed class NoticingPrinter:IPrinterDevice
{
    private IPrinterDevice _inner;
    private Action<PrintNotice> _report;

    public NoticingPrinter(IPrinterDevice inner,Action<PrintNotice> report)
    {
        _inner=inner;
        _report=report;
    }

    public string DisplayName=>_inner.DisplayName;
    public PrinterOfferParameters Capabilities=>_inner.Capabilities;

    /// <summary>
    /// Subscriptions go straight to the inner printer, so these handlers are raised by it and not
    /// by this wrapper.
    /// </summary>
    public event Action<string>? Failed
    {
        add=>_inner.Failed+=value;
        remove=>_inner.Failed-=value;
    }

    public async Task<PrintOutcome> PrintAsync(string documentPath,PrintJobFormat format,
        PrintJobParameters settings,string title,int copies,CancellationToken cancellationToken)
    {
        // Started is sent before the inner call, so even a job that throws at once gets a Started
        // notice followed by its ending one.
        Report(PrintNoticeKind.Started,title,copies,string.Empty);
        try
        {
            var outcome=await _inner.PrintAsync(documentPath,format,settings,title,copies,
                cancellationToken).ConfigureAwait(false);
            // A successful outcome reports Printed with an empty reason. Otherwise it reports
            // Failed with the outcome's own text.
            Report(outcome.Succeeded?PrintNoticeKind.Printed:PrintNoticeKind.Failed,
                title,copies,outcome.Succeeded?string.Empty:outcome.Text);
            return outcome;
        }
        catch(OperationCanceledException)
        {
            Report(PrintNoticeKind.Stopped,title,copies,string.Empty);
            throw;
        }
        catch(Exception)
        {
            // Any other exception gets a fixed reason text and is then rethrown as it was.
            Report(PrintNoticeKind.Failed,title,copies,"the printer could not print the document");
            throw;
        }
    }

    public void Dispose()
    {
        _inner.Dispose();
    }

    /// <summary>
    /// Reports one event to the listener, swallowing a listener that fails, so that a 
    /// throw there never ends the job.
    /// </summary>
    private void Report(PrintNoticeKind kind,string title,int copies,string reason)
    {
        try
        {
            // The printer name is read from the inner printer's DisplayName each time a notice is
            // made.
            _report(new PrintNotice(kind,DisplayName,title,copies,reason));
        }
        catch(Exception)
        {
            return;
        }
    }
}
