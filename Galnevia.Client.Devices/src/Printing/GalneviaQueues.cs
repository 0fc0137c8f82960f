/*
 * Tells the print queues that a Galnevia host on this PC made for its remote users from the
 * user's own printers. A host names such a queue's location "Galnevia {uuid}" and binds its port
 * to its IPP service on loopback (http://127.0.0.1:<port>/ipp/print/<id>). Lending such a queue
 * back into a session would print into the host itself, so the printer list leaves them out.
 * Port values come from the port monitors' registry keys and are read only when the queue's port
 * or driver could carry an address.
 */
using Microsoft.Win32;

namespace Galnevia.Client.Devices.Printing;

/// <summary>Which queues of this PC belong to a Galnevia host.</summary>
internal static class GalneviaQueues
{
    /// <summary>What a host writes before the printer's uuid in a queue's location.</summary>
    private const string LocationPrefix = "Galnevia ";

    /// <summary>The path the host's IPP service answers on.</summary>
    private const string IppPath = "/ipp/print/";

    /// <summary>Where the port monitors keep their ports' settings, one key per monitor.</summary>
    private const string MonitorsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors";

    /// <summary>
    /// Why the queue is one a host made, or null when nothing says so. The port's values are asked
    /// for only when the location, the comment and the port's name do not settle it and the port
    /// can hold an address: a WSD port, or a queue of an IPP driver.
    /// </summary>
    public static string? Recognise(
        string driver, string port, string location, string comment, Func<IReadOnlyList<string>?> portValues)
    {
        if (NamesHostPrinter(location) || NamesHostPrinter(comment))
        {
            return "its location names a printer of a Galnevia host";
        }

        if (IsHostAddress(port))
        {
            return "it prints to a Galnevia host on this PC";
        }

        var canHoldAddress = port.StartsWith("WSD", StringComparison.OrdinalIgnoreCase)
            || driver.Contains("IPP", StringComparison.OrdinalIgnoreCase);
        if (canHoldAddress && portValues() is { } values && values.Any(IsHostAddress))
        {
            return "its port prints to a Galnevia host on this PC";
        }

        return null;
    }

    /// <summary>
    /// The string values the port monitors keep for <paramref name="port"/>, empty when no monitor
    /// knows the port or the registry cannot be read.
    /// </summary>
    public static IReadOnlyList<string> ReadPortValues(string port)
    {
        var values = new List<string>();
        // A name with a backslash would reach into another key.
        if (string.IsNullOrEmpty(port) || port.Contains('\\'))
        {
            return values;
        }

        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var monitors = hive.OpenSubKey(MonitorsKey);
            foreach (var monitor in monitors?.GetSubKeyNames() ?? [])
            {
                using var key = monitors!.OpenSubKey(monitor + @"\Ports\" + port);
                foreach (var name in key?.GetValueNames() ?? [])
                {
                    switch (key!.GetValue(name))
                    {
                        case string text:
                            values.Add(text);
                            break;
                        case string[] texts:
                            values.AddRange(texts);
                            break;
                    }
                }
            }
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // What was read before the failure still counts.
        }

        return values;
    }

    /// <summary>Whether the text is a host's location: "Galnevia " and a printer's uuid.</summary>
    internal static bool NamesHostPrinter(string? text) =>
        text is not null
        && text.StartsWith(LocationPrefix, StringComparison.OrdinalIgnoreCase)
        && Guid.TryParse(text.AsSpan(LocationPrefix.Length).Trim(), out _);

    /// <summary>
    /// Whether the text is, or holds as one of its words, the address of a host's IPP service:
    /// http or ipp, on loopback, under /ipp/print/.
    /// </summary>
    internal static bool IsHostAddress(string? text)
    {
        if (string.IsNullOrEmpty(text) || !text.Contains(IppPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (var word in text.Split([' ', '\t', ';', ',', '"'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (Uri.TryCreate(word, UriKind.Absolute, out var address)
                && (address.Scheme == Uri.UriSchemeHttp || address.Scheme.Equals("ipp", StringComparison.OrdinalIgnoreCase))
                && address.IsLoopback
                && address.AbsolutePath.StartsWith(IppPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
