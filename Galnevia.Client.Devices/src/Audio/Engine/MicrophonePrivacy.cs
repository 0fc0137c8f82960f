/*
 * Reads the microphone consent switches from the registry and turns an explicit deny into a
 * message for the user. Read takes one snapshot of the machine, per-user and desktop-apps values,
 * and each Describe overload either reads fresh or takes a snapshot, so one read can answer both
 * questions.
 */
using Microsoft.Win32;

namespace Galnevia.Client.Devices.Audio.Engine;

/// <summary>
/// The privacy switches that can stop an application from using the microphone. They live in the registry rather than behind
/// an API, so they are read here. Only an explicit deny counts as blocked.
/// </summary>
internal static class MicrophonePrivacy
{
    // The consent store lists the microphone once for the machine and once per user; the desktop-apps switch has a key of its
    // own beneath the per-user one.
    private const string ConsentPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
    private const string Deny = "Deny";
    private const string Where = " in Settings > Privacy & security > Microphone.";

    public static PrivacySwitches Read()
    {
        try
        {
            return new PrivacySwitches(
                ReadValue(Registry.LocalMachine, ConsentPath),
                ReadValue(Registry.CurrentUser, ConsentPath),
                ReadValue(Registry.CurrentUser, ConsentPath + @"\NonPackaged"));
        }
        catch (Exception)
        {
            // An unreadable store reports nothing blocked rather than guessing.
            return default;
        }
    }

    public static string? DescribeBlock() => DescribeBlock(Read());

    public static string? DescribeCause() => DescribeCause(Read());

    /// <summary>
    /// The machine-wide switch is checked first, so when it and the desktop-apps switch both deny,
    /// only the machine message comes back.
    /// </summary>
    public static string? DescribeBlock(PrivacySwitches switches)
    {
        if (IsDeny(switches.Device))
        {
            return "\"Microphone access\" is switched off for this PC" + Where;
        }

        return IsDeny(switches.DesktopApps)
            ? "\"Let desktop apps access your microphone\" is switched off" + Where
            : null;
    }

    /// <summary>
    /// Falls back to the per-user switch: with only User set to "deny", this returns the "Let apps
    /// access" message while DescribeBlock returns null.
    /// </summary>
    public static string? DescribeCause(PrivacySwitches switches) =>
        DescribeBlock(switches)
        ?? (IsDeny(switches.User) ? "\"Let apps access your microphone\" is switched off" + Where : null);

    /// <summary>
    /// The comparison ignores case, so "DENY" counts too; null, "Allow" or any other value does
    /// not.
    /// </summary>
    private static bool IsDeny(string? value) => string.Equals(value, Deny, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing key, a missing Value entry or a non-string value all come back as null.
    /// </summary>
    private static string? ReadValue(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);

        return key?.GetValue("Value") as string;
    }
}
