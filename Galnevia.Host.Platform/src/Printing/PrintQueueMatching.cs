/*
 * Decides which spooler ports and queues belong to a print-queue journal entry by searching port
 * names, port property values and queue locations for the entry's uuid, a long url id or its
 * address. Ports are chosen first; QueuesOn and QueuesOf then keep the queues whose port name is
 * one of those ports, and QueuesOf also takes a queue whose location holds the entry.
 * LooksLikeOurs ignores the entry entirely and relies on PrintQueueUrl alone.
 */
namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// Which ports and queues an entry from the print-queue journal adopts. Decided once, here,
/// rather than per stage.
/// </summary>
internal static class PrintQueueMatching
{
    /// <summary>Whether <paramref name="port" /> is one that the journal has on file belonging to it.</summary>
    public static bool PortBelongsTo(PrintPortRecord port, PrintQueueJournalEntry entry)
    {
        // A port matches when its name, or failing that any one of its property values, holds one
        // of the entry's needles; a port with no properties is judged on its name alone.
        var needles = new Needles(entry);
        if (needles.HeldBy(port.Name))
            return true;

        foreach (var value in port.Properties.Values)
            if (needles.HeldBy(value))
                return true;

        return false;
    }

    /// <summary>The ports that belong to <paramref name="entry" />, in the order found.</summary>
    public static List<PrintPortRecord> PortsOf(IEnumerable<PrintPortRecord> ports, PrintQueueJournalEntry entry)
    {
        var needles = new Needles(entry);
        var list = new List<PrintPortRecord>();
        // One Needles serves every port, the input order is kept and nothing is deduplicated.
        foreach (var port in ports)
            if (needles.HeldBy(port.Name) || port.Properties.Values.Any(needles.HeldBy))
                list.Add(port);

        return list;
    }

    /// <summary>The queues that print to any of the given ports.</summary>
    public static List<PrintQueueRecord> QueuesOn(
        IEnumerable<PrintQueueRecord> queues,
        IReadOnlyCollection<PrintPortRecord> ports)
    {
        var list = new List<PrintQueueRecord>();
        foreach (var queue in queues)
            if (PrintsTo(queue, ports))
                list.Add(queue);

        return list;
    }

    /// <summary>The queues a print uses: printing to one of the given ports, or located at the entry's address.</summary>
    public static List<PrintQueueRecord> QueuesOf(
        IEnumerable<PrintQueueRecord> queues,
        IReadOnlyCollection<PrintPortRecord> ports,
        PrintQueueJournalEntry entry)
    {
        var needles = new Needles(entry);
        var list = new List<PrintQueueRecord>();
        foreach (var queue in queues)
            if (PrintsTo(queue, ports) || needles.HeldBy(queue.Location))
                list.Add(queue);

        return list;
    }

    /// <summary>
    /// Only case-insensitive name equality counts, so port "abc" matches a queue on "ABC"; an empty
    /// port collection matches no queue.
    /// </summary>
    private static bool PrintsTo(PrintQueueRecord queue, IReadOnlyCollection<PrintPortRecord> ports)
    {
        foreach (var port in ports)
            if (string.Equals(queue.PortName, port.Name, StringComparison.OrdinalIgnoreCase))
                return true;

        return false;
    }

    /// <summary>Whether a port is one that this service has bound: its name, or a value it holds, is of ours.</summary>
    /// <remarks>
    /// This is not a judgment on a port's contents, and must not become one. A deleted spooler
    /// port has no properties; its name is all there is, and it is enough.
    /// </remarks>
    public static bool LooksLikeOurs(PrintPortRecord port)
    {
        if (PrintQueueUrl.LooksLikeOurs(port.Name))
            return true;

        return port.Properties.Values.Any(PrintQueueUrl.LooksLikeOurs);
    }

    /// <summary>
    /// The entry's identifying strings, built once so that each HeldBy call only runs substring
    /// tests.
    /// </summary>
    private readonly struct Needles
    {
        private readonly string _uuid;
        private readonly string _uuidWithoutDashes;
        private readonly string? _id;
        private readonly string _url;

        public Needles(PrintQueueJournalEntry entry)
        {
            _uuid = entry.PrinterUuid.ToString("D");
            _uuidWithoutDashes = entry.PrinterUuid.ToString("N");
            _url = entry.PrinterUrl;

            // The printer url's own id, where it is long enough to be distinctive; otherwise nothing.
            _id = PrintQueueUrl.TryParse(entry.PrinterUrl, out var url, out var id) && id.Length >= 16
                ? id
                : null;
        }

        public bool HeldBy(string value)
        {
            // Null or empty values, such as a blank queue location, never match.
            if (string.IsNullOrEmpty(value))
                return false;

            // Both spellings are tried, since a value may carry the uuid with or without its four
            // dashes.
            if (value.Contains(_uuid, StringComparison.OrdinalIgnoreCase) ||
                value.Contains(_uuidWithoutDashes, StringComparison.OrdinalIgnoreCase))
                return true;

            // The id is null when the url gave no id or one shorter than 16 characters, so a short
            // id cannot match inside unrelated text.
            if (_id is not null && value.Contains(_id, StringComparison.OrdinalIgnoreCase))
                return true;

            // As a last resort, PrintQueueUrl.SameAddress compares the value with the entry's
            // printer url.
            return PrintQueueUrl.SameAddress(value, _url);
        }
    }
}
