/*
 * Decides from a printer's status and attribute bit fields whether it can take a job now, and
 * gives one short reason. Describe walks the Blocking table in its listed order and returns the
 * first reason whose bit is set in the status, so earlier entries outrank later ones. Only when no
 * status bit matches does it check the work-offline attribute.
 */
namespace Galnevia.Client.Devices.Printing;

/// <summary>
/// What a printer's status and attributes say about whether it can take a job now.
/// </summary>
internal static class PrinterStatus
{
    /// <summary>Work Offline attribute.</summary>
    public const uint AttributeWorkOffline = 0x0000_0400u;
    /// <summary>Fax attribute.</summary>
    public const uint AttributeFax = 0x0000_4000u;
    /// <summary>Hidden attribute.</summary>
    public const uint AttributeHidden = 0x0000_0020u;

    /// <summary>The printer is being removed from the machine.</summary>
    public const uint PendingDeletion = 0x0000_0004u;

    /// <summary>The reason when a printer has nothing against it.</summary>
    public const string Ready = "ready";

    // Reasons a printer cannot take a job, in the order they are checked.
    private static readonly (uint Bit, string Reason)[] Blocking = new[]
    {
        (0x0000_0004u, "the printer is being removed"),
        (0x0000_0001u, "the printer is paused"),
        (0x0000_0080u, "the printer is offline"),
        (0x0000_1000u, "the printer is not available"),
        (0x0200_0000u, "the print server is offline"),
        (0x0080_0000u, "the print server does not answer"),
        (0x0000_0010u, "the printer is out of paper"),
        (0x0000_0008u, "the printer has a paper jam"),
        (0x0000_0040u, "the printer has a problem with the paper"),
        (0x0004_0000u, "the printer is out of toner"),
        (0x0040_0000u, "a door of the printer is open"),
        (0x0000_0800u, "the output tray of the printer is full"),
        (0x0010_0000u, "the printer needs attention"),
        (0x0020_0000u, "the printer is out of memory"),
        (0x0000_0020u, "the printer waits for paper to be fed by hand"),
        (0x0000_0002u, "the printer reports an error"),
    };

    /// <summary>
    /// Says whether a printer's status and attributes let a job begin now, and why if they do not.
    /// </summary>
    /// <param name="status">The status bits of a printer information record.</param>
    /// <param name="attributes">The attribute bits of the same record.</param>
    /// <returns>Whether the printer is unavailable, and a short reason.</returns>
    public static (bool Unavailable, string Reason) Describe(uint status, uint attributes)
    {
        // Order decides the reason when several bits are set. Status 0x11 holds both 0x1 and 0x10,
        // and because the paused entry comes before out-of-paper, the result is "the printer is
        // paused".
        foreach (var (bit, reason) in Blocking)
        {
            if ((status & bit) != 0)
                return (true, reason);
        }

        // Work offline is an attribute, not a status bit, so it is checked separately and only
        // after every status reason.
        if ((attributes & AttributeWorkOffline) != 0)
            return (true, "the printer is set to work offline");

        // Nothing in either field blocks the job. Status bits missing from the table, and every
        // attribute but work offline, never make a printer unavailable.
        return (false, Ready);
    }
}
