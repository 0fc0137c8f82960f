/*
 * Files diagnostic reports into one directory as uniquely named, time-ordered groups of files: a
 * JSON envelope, an optional attached archive and, later, a marker holding the identifier the
 * server gave the envelope. Add places the archive first and renames a fully written envelope into
 * place last. It then prunes the oldest groups past the record or byte budget and raises Added.
 * List and Count rebuild the groups from the directory on every call, so reports filed by another
 * process are seen too. Read, MarkEnvelopeSent and Remove act on those listed items.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

using Galnevia.Protocol.Reports;

namespace Galnevia.Diagnostics;

/// <summary>
/// The reports of one installation waiting to travel, or kept until a server accepts them.
///
/// One report is an envelope file, plus, under the same name, a thumbnail and the archive of the
/// attached files. Several application instances of one installation share the directory: filed
/// reports are thus delivered once by whichever of them is connected, instead of one copy per
/// instance.
///
/// The oldest reports are dropped once the budget of records or of bytes is exhausted, so that an
/// installation which reaches no server cannot fill its disk.
/// </summary>
public sealed class ReportOutbox
{
    /// <summary>The extension of a report's serialised envelope.</summary>
    public const string EnvelopeExtension = ".json";

    /// <summary>The extension of a report's attached archive.</summary>
    public const string AttachmentExtension = ".bin";

    /// <summary>The extension of a marker which remembers that the envelope was already accepted.</summary>
    public const string SentExtension = ".sent";

    /// <summary>
    /// Shared by every outbox of the process and only ever advanced through Interlocked, so two
    /// outboxes filing in the same millisecond still draw different sequence numbers.
    /// </summary>
    private static int _sequence;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Serialises this object's filing, listing, pruning and removal. It is an in-process lock, so
    /// it does nothing for other processes using the same directory; those rely on distinct names
    /// and on the final rename.
    /// </summary>
    private readonly object _gate = new();
    private readonly long _maxBytes;
    private readonly int _maxFiles;

    /// <param name="directory">The shared outbox of the installation's reports.</param>
    /// <param name="maxBytes">The budget of bytes; the oldest reports are dropped beyond it.</param>
    /// <param name="maxFiles">The budget of reports; the oldest are dropped beyond it.</param>
    /// <param name="clock">The clock of the filing dates.</param>
    public ReportOutbox(string directory, long maxBytes = 64L * 1024 * 1024, int maxFiles = 400, TimeProvider? clock = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        // With at least one record allowed, the count limit alone never prunes the last remaining
        // report: it stops as soon as the count falls to the budget.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1024L);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFiles, 1);

        // The path is made absolute once, so the envelope paths built from it and the watch
        // ReportSender sets on it do not shift with a later change of working directory.
        Directory = Path.GetFullPath(directory);
        _maxBytes = maxBytes;
        _maxFiles = maxFiles;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The shared outbox of the installation's reports.</summary>
    public string Directory { get; }

    /// <summary>Raised after a report was filed, and only after it.</summary>
    public event Action? Added;

    /// <summary>
    /// Files a report.
    ///
    /// The envelope is serialised to a temporary file, then renamed into place: a crash while filing
    /// a report keeps the previous reports intact, and hides the partial file from a transmission
    /// which reads the directory.
    /// </summary>
    /// <param name="envelope">The report to file.</param>
    /// <returns>The path of the serialised envelope, or <see langword="null"/> should the filing fail.</returns>
    public string? Add(ReportEnvelope envelope) => Add(envelope, attachment: null, moveAttachment: false);

    /// <summary>
    /// Files a report, with the archive of its attached files.
    ///
    /// The archive is moved (a failure file is written by its producer to the temporary directory) or
    /// copied (a file named by the operator keeps its place), then the envelope is renamed into place
    /// once it is complete, which is the point at which the report exists for the rest of the
    /// installation.
    ///
    /// A report whose filing fails leaves no file behind, unless the error struck after the envelope
    /// was made visible: this operation then still answers with the path, since the report exists.
    /// </summary>
    /// <param name="envelope">The report to file.</param>
    /// <param name="attachment">The archive to carry along, or <see langword="null"/>.</param>
    /// <param name="moveAttachment">Move <paramref name="attachment"/>, or copy it.</param>
    /// <returns>The path of the serialised envelope, or <see langword="null"/> should the filing fail.</returns>
    public string? Add(ReportEnvelope envelope, string? attachment, bool moveAttachment)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // Everything from naming to pruning and raising Added runs under _gate. An Added handler
        // therefore runs while the lock is held, and a List or Remove in this process never
        // observes half a filing.
        lock (_gate) {
            string? envelopePath = null;
            string? attachmentPath = null;
            // Turns true once the envelope is renamed into place. The catch uses it to tell a
            // filing that never became visible, which it rolls back, from one that exists despite
            // a later error while pruning.
            var visible = false;
            try {
                // Called on every filing, so an outbox directory deleted while the application
                // runs is rebuilt rather than failing every later report.
                System.IO.Directory.CreateDirectory(Directory);

                var name = NewName(envelope.Kind);
                envelopePath = Path.Combine(Directory, name + EnvelopeExtension);

                // The archive is put in place before the envelope. A listing keys on envelopes and
                // checks for the archive at that moment, so an envelope visible first could be
                // listed, and even sent, without its archive.
                if (attachment != null) {
                    attachmentPath = Path.Combine(Directory, name + AttachmentExtension);
                    if (moveAttachment)
                        File.Move(attachment, attachmentPath, overwrite: true);
                    else
                        File.Copy(attachment, attachmentPath, overwrite: true);
                }

                // The temporary name ends in .tmp rather than .json, so the half-written file
                // matches neither the *.json listing nor the sender's watch on that pattern.
                var temporary = envelopePath + ".tmp";
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                    JsonSerializer.Serialize(stream, envelope, ReportJson.Options);
                File.Move(temporary, envelopePath, overwrite: true);
                visible = true;

                // Pruning after the rename counts the new report with the rest; as the oldest go
                // first, the new one is the last candidate to be dropped.
                Prune();
                // A report larger than the whole byte budget is dropped by its own pruning, and so
                // was not filed.
                if (!File.Exists(envelopePath))
                    return null;
                Added?.Invoke();
                return envelopePath;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException) {
                if (visible) // The report exists: half a filing is not to be swept away behind it.
                    return envelopePath;

                // Rollback deletes only files this call placed inside the outbox: the temporary
                // envelope and the archive. Delete tolerates either being absent, as when the move
                // or copy itself failed.
                if (envelopePath != null)
                    Delete(envelopePath + ".tmp");
                if (attachmentPath != null)
                    Delete(attachmentPath);
                return null;
            }
        }
    }

    /// <summary>The reports waiting in the outbox, the oldest first.</summary>
    public IReadOnlyList<OutboxItem> List()
    {
        lock (_gate)
            return ListUnlocked();
    }

    /// <summary>Reads a report of the outbox.</summary>
    /// <returns>The report, or <see langword="null"/> should its envelope no longer be readable.</returns>
    public ReportEnvelope? Read(OutboxItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        try {
            using var stream = File.OpenRead(item.EnvelopePath);
            // A JSON null deserialises to no envelope and falls through like a parse error, so
            // that report is removed too.
            if (JsonSerializer.Deserialize<ReportEnvelope>(stream, ReportJson.Options) is { } envelope)
                return envelope;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) {
            // The envelope is no longer readable: it cannot be repaired, and keeping it would merely
            // make the same failure at every transmission. Its attachment is useless without it.
        }

        // Remove takes _gate itself, so Read needs no lock of its own to clean up.
        Remove(item);
        return null;
    }

    /// <summary>
    /// Remembers that the envelope was accepted by the server, so that a failed transmission of its
    /// attachment is not answered by a duplicate of the whole report.
    /// </summary>
    public void MarkEnvelopeSent(OutboxItem item, string acceptedId)
    {
        ArgumentNullException.ThrowIfNull(item);

        try {
            // The marker's whole text is the accepted identifier. It sits beside the envelope
            // under the same stem, which is where a later listing's SentMarkerPath points.
            File.WriteAllText(item.SentMarkerPath, acceptedId);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            // The marker is a saving, never a necessity: reposting the envelope is harmless.
        }
    }

    /// <summary>Drops a report which was transmitted or refused.</summary>
    public void Remove(OutboxItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        lock (_gate) {
            // The envelope goes first: once it is gone no listing yields the report, so a listing
            // between these deletions never pairs a live envelope with an already deleted archive.
            Delete(item.EnvelopePath);
            Delete(item.SentMarkerPath);
            if (item.AttachmentPath != null)
                Delete(item.AttachmentPath);
        }
    }

    /// <summary>The number of reports in the outbox.</summary>
    public int Count
    {
        // Counts by a full directory listing, so the figure includes reports filed by other
        // processes and each read costs one directory scan.
        get { lock (_gate) return ListUnlocked().Count; }
    }

    /// <summary>
    /// Pairs each envelope with the archive and marker paths sharing its stem; the caller must hold
    /// _gate. The archive path is null when no such file exists at listing time, while the marker
    /// path is given whether or not the marker exists.
    /// </summary>
    private IReadOnlyList<OutboxItem> ListUnlocked()
    {
        try {
            // A directory that is missing, never created or since removed, reads as an empty
            // outbox rather than as an error.
            if (!System.IO.Directory.Exists(Directory))
                return Array.Empty<OutboxItem>();

            var items = System.IO.Directory.GetFiles(Directory, "*" + EnvelopeExtension);

            // The name starts with the filing date at a fixed width: the ordinal order is the
            // chronological order.
            Array.Sort(items, StringComparer.Ordinal);

            var result = new List<OutboxItem>(items.Length);
            foreach (var path in items) {
                var stem = Path.Combine(Directory, Path.GetFileNameWithoutExtension(path));
                var attachment = stem + AttachmentExtension;
                result.Add(new OutboxItem(
                    path,
                    File.Exists(attachment) ? attachment : null,
                    stem + SentExtension));
            }
            return result;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            // An unreadable directory likewise reads as empty, so Prune drops nothing and the
            // sender finds nothing to send until the directory is readable again.
            return Array.Empty<OutboxItem>();
        }
    }

    /// <summary>Drops the reports over the budget, oldest first.</summary>
    private void Prune()
    {
        var items = ListUnlocked();
        // With the defaults, 402 reports of 10 MiB in all lose their two oldest by count. 300
        // reports of 70 MiB lose their oldest one by one until the remaining sum is at most 64
        // MiB, whatever their count.
        var bytes = items.Sum(static i => i.Bytes);

        for (var dropped = 0;
             dropped < items.Count && (items.Count - dropped > _maxFiles || bytes > _maxBytes);
             dropped++) {
            // The running total is lowered from the listed size of each dropped item, so the
            // directory is scanned only once per prune.
            bytes -= items[dropped].Bytes;
            Remove(items[dropped]);
        }
    }

    /// <summary>A name of the outbox: the filing date to the millisecond, a sequence, the kind and some entropy.</summary>
    private string NewName(string kind)
    {
        // Seventeen digits at fixed width, in UTC, so the ordinal sort in ListUnlocked follows
        // filing time whatever the local time zone.
        var date = _clock.GetUtcNow().ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        // The modulo and the D6 format keep this field at six digits: the 1,000,042nd filing of
        // the process gives 000042.
        var sequence = (Interlocked.Increment(ref _sequence) % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        // Three random bytes give six lowercase hex characters. They set apart names that other
        // processes, each with its own sequence counter, file in the same millisecond.
        var entropy = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3));
        // Only ASCII letters and digits survive, so the kind can carry neither path separators nor
        // the hyphens that delimit the name's fields. A kind of crash-dump becomes crashdump, and
        // one with no such character falls back to report.
        var safeKind = new string(kind.Where(char.IsAsciiLetterOrDigit).ToArray());

        // The sequence and the entropy keep two reports filed in the same millisecond from
        // overwriting one another.
        return date + "-" + sequence + "-" + (safeKind.Length > 0 ? safeKind : "report") + "-" + entropy;
    }

    /// <summary>
    /// Used by the rollback in Add and by Remove, and so by Prune. Swallowing only I/O and access
    /// errors means one undeletable file does not stop the deletion of the others.
    /// </summary>
    private static void Delete(string path)
    {
        try {
            File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
            // Already gone, or held by another process: the file is disposable all the same.
        }
    }
}
