/*
 * Answers whether the device association store still holds an entry for one IPP printer. It lists
 * the subkey names of a fixed LocalMachine key and matches each against the printer's UUID.
 */
using Microsoft.Win32;

namespace Galnevia.Host.Platform.Printing;

/// Whether Windows still remembers that a printer was added to this computer.
///
/// This only opens the association store's key and reads the names below it; it writes
/// nothing there.
internal static class PrintAssociationStore
{
    private const string StoreKey = @"SYSTEM\CurrentControlSet\Services\DeviceAssociationService\State\Store";
    private const string EntryPrefix = "IPP#";

    /// Whether an association for the printer is present, absent from a key that is readable,
    /// or null when the key could not be asked about.
    public static bool? Contains(Guid printerUuid)
    {
        try
        {
            // The 64-bit view is opened explicitly so that the same key is read whether the host
            // runs as a 32-bit or a 64-bit process.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var store = root.OpenSubKey(StoreKey);
            if (store is null)
            {
                // A missing store key is reported as no association, not as unknown.
                return false;
            }

            // Any stops at the first match. A name matches when it starts with IPP#, in any case,
            // and the rest parses as a GUID equal to the printer's.
            // IPP#0f8fad5b-d9cb-469f-a165-70867728950e matches that UUID; a name with anything
            // after the GUID does not parse.
            return store.GetSubKeyNames().Any(name => IsEntryOf(name, printerUuid));
        }
        catch (Exception exception) when (exception is
            System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// An IPP printer's entry is named after the printer's UUID behind the IPP prefix.
    internal static bool IsEntryOf(string keyName, Guid printerUuid) =>
        keyName.StartsWith(EntryPrefix, StringComparison.OrdinalIgnoreCase) &&
        System.Guid.TryParse(keyName.AsSpan(EntryPrefix.Length), out var printerId) &&
        printerId == printerUuid;
}
