/*
 * The IPP operations of the receiver. CarryOutAsync checks the version and the leading operation
 * attributes, prunes the printer's jobs and dispatches on the operation-id. Print-Job and
 * Send-Document spool the document that follows the attributes, then hand the job to the host;
 * Create-Job makes a job that waits for its Send-Document. The job queries and Cancel-Job read and
 * change jobs under the printer's Gate; the host's handler is called outside it.
 */
using Galnevia.Ipp.Http;
using SharpIpp.Protocol.Models;

namespace Galnevia.Ipp;

public sealed partial class IppPrinterServer
{
    /// <summary>How long a document may come slower than the minimum rate before it is dropped.</summary>
    private static readonly TimeSpan RateGrace = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Every answer starts from this response, so it always carries the request's version and
    /// request-id and, first of all, the charset and natural-language group; only then is the
    /// request checked, and the first failing check decides the status.
    /// </summary>
    private async Task<IppMessage> CarryOutAsync(
        PrinterEntry printer, string authority, IppMessage request, HttpBodyStream body, CancellationToken cancellationToken)
    {
        var response = new IppMessage { Version = request.Version, RequestId = request.RequestId };
        var operationGroup = new IppSection(SectionTag.OperationAttributes);
        operationGroup.Attributes.Add(new(Tag.Charset, "attributes-charset", "utf-8"));
        operationGroup.Attributes.Add(new(Tag.NaturalLanguage, "attributes-natural-language", "en"));
        // Status adds any status-message to Sections[0], so this group must stay the first section
        // of every response.
        response.Sections.Add(operationGroup);

        // Only major versions 1 and 2 pass; a request marked 3.0, for example, is answered as 1.1
        // with server-error-version-not-supported.
        if (request.Version.Major is not (1 or 2))
        {
            response.Version = new IppVersion(1, 1);
            return Status(response, IppStatusCode.ServerErrorVersionNotSupported, "Only IPP 1.1 and 2.x are served.");
        }

        // The first group holds the operation attributes, led by the charset and then the natural
        // language (RFC 8011 4.1.4).
        var first = request.Sections.FirstOrDefault();
        // Both attributes must sit in these two places and in this order: a group that gives the
        // natural language before the charset, or holds only one of them, is a bad request.
        if (first is not { Tag: SectionTag.OperationAttributes } || first.Attributes.Count < 2
            || first.Attributes[0] is not { Name: "attributes-charset", Tag: Tag.Charset }
            || first.Attributes[1] is not { Name: "attributes-natural-language", Tag: Tag.NaturalLanguage })
        {
            return Status(response, IppStatusCode.ClientErrorBadRequest,
                "The operation attributes must begin with attributes-charset and attributes-natural-language.");
        }

        // Pruning runs before the operation, so a Create-Job whose document never came is aborted
        // before anything reads or counts it.
        lock (printer.Gate)
        {
            printer.Prune(_clock.GetUtcNow(), _limits);
        }

        var operation = first.Attributes;
        // Validate-Job, Print-Job and Create-Job read the job attributes from the whole request;
        // the other operations look only at the operation group.
        switch ((IppOperation)request.Code)
        {
            case IppOperation.GetPrinterAttributes:
                return GetPrinterAttributes(printer, authority, operation, response);
            case IppOperation.ValidateJob:
                return ValidateJob(printer, IppAttributeSets.ReadJob(request), response);
            case IppOperation.PrintJob:
                return await PrintJobAsync(printer, authority, IppAttributeSets.ReadJob(request), response, body, cancellationToken)
                    .ConfigureAwait(false);
            case IppOperation.CreateJob:
                return CreateJob(printer, authority, IppAttributeSets.ReadJob(request), response);
            case IppOperation.SendDocument:
                return await SendDocumentAsync(printer, authority, operation, response, body, cancellationToken)
                    .ConfigureAwait(false);
            case IppOperation.CancelJob:
                return CancelJob(printer, operation, response);
            case IppOperation.GetJobAttributes:
                return GetJobAttributes(printer, authority, operation, response);
            case IppOperation.GetJobs:
                return GetJobs(printer, authority, operation, response);
            default:
                return Status(response, IppStatusCode.ServerErrorOperationNotSupported, "The operation is not supported.");
        }
    }

    private IppMessage GetPrinterAttributes(
        PrinterEntry printer, string authority, IReadOnlyList<IppAttribute> operation, IppMessage response)
    {
        // Only string values are kept, so a requested-attributes value of another type is dropped
        // rather than refused.
        var requested = operation
            .Where(attribute => attribute.Name == "requested-attributes")
            .Select(attribute => attribute.Value)
            .OfType<string>()
            .ToList();
        var section = new IppSection(SectionTag.PrinterAttributes);
        // The snapshot reads the printer's state, which changes under its Gate.
        lock (printer.Gate)
        {
            section.Attributes.AddRange(IppAttributeSets.Printer(Snapshot(printer, authority), requested));
        }

        response.Sections.Add(section);
        return Status(response, IppStatusCode.SuccessfulOk);
    }

    /// <summary>
    /// Runs the same checks as Print-Job and Create-Job, but makes no job and reserves no spool
    /// slot.
    /// </summary>
    private IppMessage ValidateJob(PrinterEntry printer, IppJobAttributes attributes, IppMessage response)
    {
        lock (printer.Gate)
        {
            return Status(response, Refusal(printer, attributes) ?? IppStatusCode.SuccessfulOk);
        }
    }

    private async Task<IppMessage> PrintJobAsync(
        PrinterEntry printer, string authority, IppJobAttributes attributes, IppMessage response,
        HttpBodyStream body, CancellationToken cancellationToken)
    {
        // The slot is reserved before the job is checked, so each refusal below has to give it
        // back; once ReceiveAsync runs, it gives the slot back or hands it to the ledger.
        if (!_ledger.TryReserve())
        {
            return Status(response, IppStatusCode.ServerErrorBusy, "Too many documents are waiting to be taken.");
        }

        IppJob job;
        lock (printer.Gate)
        {
            if (Refusal(printer, attributes) is { } refused)
            {
                _ledger.Release();
                return Status(response, refused);
            }

            // The job starts out receiving, so a Send-Document naming it is refused while its
            // document comes in.
            job = NewJob(printer, attributes, receiving: true);
        }

        // The body is read outside the Gate, since spooling awaits the network.
        return await ReceiveAsync(printer, job, attributes, authority, response, body, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// No spool slot is reserved here; the Send-Document that brings the document reserves it.
    /// </summary>
    private IppMessage CreateJob(PrinterEntry printer, string authority, IppJobAttributes attributes, IppMessage response)
    {
        lock (printer.Gate)
        {
            if (Refusal(printer, attributes) is { } refused)
            {
                return Status(response, refused);
            }

            // The job waits for its document; Prune aborts it once JobIncomingTimeout has passed.
            var job = NewJob(printer, attributes, receiving: false);
            return JobAnswer(response, printer, authority, job);
        }
    }

    private async Task<IppMessage> SendDocumentAsync(
        PrinterEntry printer, string authority, IReadOnlyList<IppAttribute> operation, IppMessage response,
        HttpBodyStream body, CancellationToken cancellationToken)
    {
        // Without document-format the job keeps the format it was created with; a given format
        // must be PDF, compared without regard to case.
        var format = IppAttributeSets.Text(operation, "document-format");
        if (format is not null && !IsPdf(format))
        {
            return Status(response, IppStatusCode.ClientErrorDocumentFormatNotSupported);
        }

        // Reserved before the job is looked up; every refusal under the lock releases it again.
        if (!_ledger.TryReserve())
        {
            return Status(response, IppStatusCode.ServerErrorBusy, "Too many documents are waiting to be taken.");
        }

        IppJob? job;
        IppJobAttributes attributes;
        lock (printer.Gate)
        {
            var refused = FindJob(printer, operation, out job);
            // When FindJob returns null the job is set. A completed job already had its document,
            // while a canceled, aborted or still receiving job cannot take one.
            if (refused is null && (job!.IsFinished || job.Receiving))
            {
                // A job takes one document: a finished job that has it says so.
                refused = job.State == JobState.Completed
                    ? IppStatusCode.ServerErrorMultipleDocumentJobsNotSupported
                    : IppStatusCode.ClientErrorNotPossible;
            }

            if (refused is { } code)
            {
                _ledger.Release();
                return Status(response, code);
            }

            // Marked under the same lock as the check above, so two Send-Documents for one job
            // cannot both get past it.
            job!.Receiving = true;
            job.LastActivity = _clock.GetUtcNow();
            // The format given with the document overrides the job's one for this upload only.
            attributes = format is null ? job.Attributes : job.Attributes with { DocumentFormat = format };
        }

        return await ReceiveAsync(printer, job, attributes, authority, response, body, cancellationToken)
            .ConfigureAwait(false);
    }

    private IppMessage CancelJob(PrinterEntry printer, IReadOnlyList<IppAttribute> operation, IppMessage response)
    {
        CancellationTokenSource? upload;
        lock (printer.Gate)
        {
            if (FindJob(printer, operation, out var job) is { } refused)
            {
                return Status(response, refused);
            }

            // A canceled, aborted or completed job cannot be canceled again.
            if (job!.IsFinished)
            {
                return Status(response, IppStatusCode.ClientErrorNotPossible, "The job is already finished.");
            }

            PrinterEntry.Finish(job, JobState.Canceled, "job-canceled-by-user", _clock.GetUtcNow());
            // ReceiveAsync sets and clears Upload under the Gate, so it is read here under it too.
            upload = job.Upload;
        }

        // Cancelled outside the lock, so that the upload's own handling never runs inside it; the
        // upload may have ended and disposed its source meanwhile.
        try
        {
            upload?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Even if the upload had already ended, the job is now finished, so ReceiveAsync answers
        // its client with job-canceled and does not hand the job on.
        return Status(response, IppStatusCode.SuccessfulOk);
    }

    private IppMessage GetJobAttributes(
        PrinterEntry printer, string authority, IReadOnlyList<IppAttribute> operation, IppMessage response)
    {
        lock (printer.Gate)
        {
            return FindJob(printer, operation, out var job) is { } refused
                ? Status(response, refused)
                : JobAnswer(response, printer, authority, job!);
        }
    }

    private IppMessage GetJobs(
        PrinterEntry printer, string authority, IReadOnlyList<IppAttribute> operation, IppMessage response)
    {
        // A missing which-jobs means not-completed; any other value, such as "all", is refused.
        var which = IppAttributeSets.Text(operation, "which-jobs") ?? "not-completed";
        if (which is not ("completed" or "not-completed"))
        {
            return Status(response, IppStatusCode.ClientErrorAttributesOrValuesNotSupported, "which-jobs is completed or not-completed.");
        }

        // Only a positive integer limits the list: a missing, zero, negative or non-integer limit
        // lists every matching job.
        var limit = IppAttributeSets.First(operation, "limit") is int given and > 0 ? given : int.MaxValue;
        lock (printer.Gate)
        {
            // One snapshot serves every job section, so all of them show the same printer state
            // and time.
            var snapshot = Snapshot(printer, authority);
            // Completed here means finished, so canceled and aborted jobs are listed with it; ids
            // only grow, so the oldest come first: with jobs 3, 5 and 9 waiting and a limit of 2,
            // jobs 3 and 5 are answered.
            foreach (var job in printer.Jobs.Values
                         .Where(job => job.IsFinished == (which == "completed"))
                         .OrderBy(job => job.Id)
                         .Take(limit))
            {
                response.Sections.Add(JobSection(snapshot, job));
            }
        }

        return Status(response, IppStatusCode.SuccessfulOk);
    }

    /// <summary>
    /// Spools the document that follows the attributes and hands the job to the host. The caller
    /// has reserved a spool slot and marked the job as receiving; both are given back here.
    /// </summary>
    private async Task<IppMessage> ReceiveAsync(
        PrinterEntry printer, IppJob job, IppJobAttributes attributes, string authority, IppMessage response,
        HttpBodyStream body, CancellationToken cancellationToken)
    {
        // True while this method still owes the spool slot; after HandOver the ledger owns it and
        // the finally must not release it.
        var slotHeld = true;
        try
        {
            await using var spool = SpoolFile.Create(_options.SpoolDirectory, _openSpools);
            long length;
            // The upload stops when the request's token fires, when the printer is removed, or
            // when Cancel-Job cancels this source through job.Upload.
            using (var upload = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, printer.RemovedScope.Token))
            {
                lock (printer.Gate)
                {
                    // Set under the Gate so that CancelJob, which reads it there, sees the source
                    // for the whole upload.
                    job.Upload = upload;
                }

                try
                {
                    length = await SpoolAsync(printer, job, body, spool, upload.Token).ConfigureAwait(false);
                }
                finally
                {
                    lock (printer.Gate)
                    {
                        // Cleared before the using disposes the source; a CancelJob that read it
                        // earlier may still call Cancel on it and meets ObjectDisposedException.
                        job.Upload = null;
                    }
                }
            }

            var received = new IppReceivedJob(printer.Description.Id, job.Id, attributes, spool.Path, length,
                _clock.GetUtcNow(), _ledger.OnDisposed);
            lock (printer.Gate)
            {
                // Cancelled or aborted while the document came in: it is not handed on.
                if (job.IsFinished)
                {
                    return Status(response, IppStatusCode.ServerErrorJobCanceled);
                }

                // Cleared under the same lock as the check, so the job is never seen both
                // unfinished and receiving once its document is spooled.
                job.Receiving = false;
            }

            // From here the ledger owns the slot: the job's disposal gives it back.
            slotHeld = false;
            // The ledger passes the job to Publish; kept is true only when a handler took it
            // without throwing.
            var kept = _ledger.HandOver(received, Publish);
            if (kept)
            {
                // Only a job the host took keeps its spool file; otherwise the spool is disposed
                // at the end of the method as usual.
                spool.Detach();
            }

            lock (printer.Gate)
            {
                // A Cancel-Job that came between the check above and here keeps its canceled
                // state.
                if (!job.IsFinished)
                {
                    PrinterEntry.Finish(job, kept ? JobState.Completed : JobState.Aborted,
                        kept ? "job-completed-successfully" : "aborted-by-system", _clock.GetUtcNow());
                }

                return JobAnswer(response, printer, authority, job);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancel-Job or the printer's removal stopped the upload.
            return Status(response, IppStatusCode.ServerErrorJobCanceled);
        }
        finally
        {
            // The slot is still held when spooling threw, the upload was stopped or the job
            // finished while it came in; each of these gives it back here.
            if (slotHeld)
            {
                _ledger.Release();
            }

            lock (printer.Gate)
            {
                job.Receiving = false;
                // A job that spooling left unfinished, for example after a 413 or 408 refusal, is
                // aborted, so no job stays waiting for a document that will not come.
                if (!job.IsFinished)
                {
                    PrinterEntry.Finish(job, JobState.Aborted, "aborted-by-system", _clock.GetUtcNow());
                }
            }
        }
    }

    /// <summary>Copies the rest of the body to the spool file, within the size and rate limits.</summary>
    private async Task<long> SpoolAsync(
        PrinterEntry printer, IppJob job, HttpBodyStream body, SpoolFile spool, CancellationToken cancellationToken)
    {
        // One 64 KiB buffer is reused for every read.
        var buffer = new byte[64 * 1024];
        var started = _clock.GetTimestamp();
        long length = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            length += read;
            // The total is checked before the bytes are written, so the spool never holds more
            // than MaxDocumentBytes: with a limit of 10,000,000, a read that brings it to
            // 10,000,001 throws with nothing of that read written.
            if (length > _limits.MaxDocumentBytes)
            {
                // The connection is closed since the rest of the body stays unread.
                throw new HttpRefusalException(413, "The document is too large.", closeConnection: true);
            }

            await spool.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            // Past the grace period, a document that comes slower than the minimum rate is dropped.
            var elapsed = _clock.GetElapsedTime(started);
            // The average since the start is what counts: with a minimum of 1,000 bytes a second,
            // 20 seconds in the document must have reached 20,000 bytes. The check runs only after
            // a read returns data.
            if (elapsed > RateGrace && length < elapsed.TotalSeconds * _limits.MinDocumentBytesPerSecond)
            {
                throw new HttpRefusalException(408, "The document comes too slowly.", closeConnection: true);
            }

            // Progress is recorded under the Gate so the job queries read a consistent count.
            lock (printer.Gate)
            {
                job.DocumentBytes = length;
                job.LastActivity = _clock.GetUtcNow();
            }
        }

        // Reached only when the body has ended, so a stopped upload never completes its spool.
        await spool.CompleteAsync(cancellationToken).ConfigureAwait(false);
        return length;
    }

    /// <summary>Gives a received job to the host: true if the host took it.</summary>
    private bool Publish(IppReceivedJob job)
    {
        // Read once, so a handler set or cleared meanwhile cannot change between the null check
        // and the call.
        var handler = JobReceived;
        if (handler is null)
        {
            // A job no one takes comes back as not kept, and ReceiveAsync then aborts it.
            Log($"job {job.JobId} arrived with no one to take it.");
            return false;
        }

        try
        {
            handler(job);
            return true;
        }
        catch (Exception exception)
        {
            // An exception from the host's handler is logged and counts as the job not taken; it
            // does not reach the connection.
            Log($"taking job {job.JobId} failed: {exception.GetType().Name}: {exception.Message}");
            return false;
        }
    }

    /// <summary>Why a printer takes no new job now, or null when it does. Under the printer's Gate.</summary>
    private IppStatusCode? Refusal(PrinterEntry printer, IppJobAttributes attributes)
    {
        // The checks run in this order, so a removed printer answers not-found even when it would
        // also refuse the format.
        if (printer.Removed)
        {
            return IppStatusCode.ClientErrorNotFound;
        }

        if (!printer.Accepting)
        {
            return IppStatusCode.ServerErrorNotAcceptingJobs;
        }

        if (!IsPdf(attributes.DocumentFormat))
        {
            return IppStatusCode.ClientErrorDocumentFormatNotSupported;
        }

        // The printer is busy once its waiting jobs reach the limit: with MaxWaitingJobs of 4 and
        // 4 waiting, a fifth job is refused.
        return printer.WaitingJobCount() >= _limits.MaxWaitingJobs ? IppStatusCode.ServerErrorBusy : null;
    }

    /// <summary>A job of the printer, added under its Gate.</summary>
    private IppJob NewJob(PrinterEntry printer, IppJobAttributes attributes, bool receiving)
    {
        // The counter is shared by every printer of the server and the printer's Gate does not
        // cover it, hence Interlocked; ids are unique across the server and grow.
        var now = _clock.GetUtcNow();
        var job = new IppJob
        {
            Id = Interlocked.Increment(ref _lastJobId),
            CreatedAt = now,
            Attributes = attributes,
            LastActivity = now,
            Receiving = receiving,
        };
        printer.Jobs.Add(job.Id, job);
        return job;
    }

    /// <summary>The job a request names by job-id or job-uri; a status when there is none. Under the printer's Gate.</summary>
    private static IppStatusCode? FindJob(PrinterEntry printer, IReadOnlyList<IppAttribute> operation, out IppJob? job)
    {
        // A job-id given as an integer wins over job-uri; with neither, or a job-uri that names no
        // job id, the request is bad, and an id that only another printer holds is not found.
        job = null;
        int id;
        if (IppAttributeSets.First(operation, "job-id") is int number)
        {
            id = number;
        }
        else if (IppAttributeSets.Text(operation, "job-uri") is not { } uri || !IppRoutes.TryGetJobId(uri, out id))
        {
            return IppStatusCode.ClientErrorBadRequest;
        }

        return printer.Jobs.TryGetValue(id, out job) ? null : IppStatusCode.ClientErrorNotFound;
    }

    /// <summary>
    /// Called under the printer's Gate, which Snapshot and the job's attributes need.
    /// </summary>
    private IppMessage JobAnswer(IppMessage response, PrinterEntry printer, string authority, IppJob job)
    {
        response.Sections.Add(JobSection(Snapshot(printer, authority), job));
        return Status(response, IppStatusCode.SuccessfulOk);
    }

    private IppSection JobSection(PrinterSnapshot snapshot, IppJob job)
    {
        var section = new IppSection(SectionTag.JobAttributes);
        // The job's times go out as up-time seconds; the finish time only once the job has
        // finished.
        section.Attributes.AddRange(IppAttributeSets.Job(job, snapshot, UpTime(job.CreatedAt),
            job.FinishedAt is { } finished ? UpTime(finished) : null));
        return section;
    }

    /// <summary>The printer as a request sees it. Under the printer's Gate.</summary>
    private PrinterSnapshot Snapshot(PrinterEntry printer, string authority)
    {
        // One now is used for the snapshot's time and its up-time. UpTime counts from 1 and drops
        // fractions: 90.7 seconds after the start gives 91, and a time before the start gives 1.
        var now = _clock.GetUtcNow();
        return new PrinterSnapshot
        {
            Description = printer.Description,
            Accepting = printer.Accepting,
            StopReason = printer.StopReason,
            Authority = authority,
            Now = now,
            UpTimeSeconds = UpTime(now),
            ConfigChangedAt = printer.ConfigChangedAt,
            ConfigChangeSeconds = UpTime(printer.ConfigChangedAt),
            StateChangedAt = printer.StateChangedAt,
            StateChangeSeconds = UpTime(printer.StateChangedAt),
            WaitingJobs = printer.WaitingJobCount(),
            JobIncomingTimeoutSeconds = (int)_limits.JobIncomingTimeout.TotalSeconds,
        };
    }

    /// <summary>Seconds since the server started, counted from 1 as printer-up-time is.</summary>
    private int UpTime(DateTimeOffset time) =>
        1 + (int)Math.Clamp((time - _startedAt).TotalSeconds, 0, int.MaxValue - 1);

    /// <summary>
    /// Compared with the one format the printers take, without regard to case.
    /// </summary>
    private static bool IsPdf(string format) =>
        format.Equals(IppAttributeSets.Pdf, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every path of the operations ends here; the message goes into Sections[0], the operation
    /// group that CarryOutAsync put first.
    /// </summary>
    private static IppMessage Status(IppMessage response, IppStatusCode status, string? message = null)
    {
        response.Code = (short)status;
        if (message is not null)
        {
            response.Sections[0].Attributes.Add(new(Tag.TextWithoutLanguage, "status-message", message));
        }

        return response;
    }
}
