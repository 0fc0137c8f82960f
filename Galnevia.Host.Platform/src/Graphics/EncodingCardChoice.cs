/*
 * Keeps the machine-wide choice of encoding adapter as one string value under a 64-bit
 * HKEY_LOCAL_MACHINE key. Prepare creates that key with protected rules: LocalSystem and
 * Administrators get full control, while interactive sessions can only query, enumerate, be
 * notified and read permissions. Prepare must run before TryWrite can succeed, and CanWrite probes
 * by opening the key with the same rights TryWrite asks for. Names pass through Clean on both
 * write and read. A blank or overlong name is therefore recorded as an empty string, which Read
 * turns back into null.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Galnevia.Host.Platform.Graphics;
using Microsoft.Win32;

namespace Galnevia.Host.Platform.Graphics;

/// <summary>The machine's choice of the graphics adapter encoding is done on</summary>
/// <remarks>
///   On a machine with more than one graphics adapter, a host in the interactive session may
///   not be on the one encoding is worth doing, especially not a discrete graphics card's:
///   copying a frame from any other adapter crosses the video bus, and over the network that
///   is the cost no amount of encoding or compression makes. Windows leads every display path
///   that no graphics application stays attached to, so the adapter a host cannot reach must
///   be chosen where one that reaches all of them is running. The service always reaches
///   them, so it chooses, and records what it chose where this one can read it.
/// </remarks>
public static class EncodingCardChoice
{
    /// <summary>Where the choice is recorded, under 64-bit <c>HKEY_LOCAL_MACHINE</c>.</summary>
    public const string KeyPath = @"SOFTWARE\Galnevia\Host\Choices";

    /// <summary>The value under which the choice is recorded: the adapter's own name.</summary>
    public const string ValueName = "EncodingCard";

    /// <summary>The longest an adapter's own name can be recorded as.</summary>
    /// <remarks>The <c>DXGI</c> adapter description holds at most 128 UTF-16 units, well within it.</remarks>
    public const int MaxNameLength = 256;

    /// <returns>The recorded choice, null where there is none worth reading.</returns>
    public static string? Read()
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = root.OpenSubKey(KeyPath);
            // A missing key, a missing value or a non-string value all reach Clean as null, and a
            // stored empty string also comes back as null.
            return Clean(key?.GetValue(ValueName) as string);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Access and I/O failures are treated as no recorded choice, not as errors.
            return null;
        }
    }

    /// <summary>Whether the machine's choice may be changed: the service may, a process of the interactive session may not</summary>
    public static bool CanWrite()
    {
        try
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = root.OpenSubKey(
                KeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.QueryValues | RegistryRights.SetValue);
            // A null key means Prepare has not created it. A process without SetValue rights, such
            // as an interactive one under Prepare's rules, throws instead and gets false below.
            return key is not null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
    }

    /// <summary>Records the choice</summary>
    /// <param name="card">The adapter's own name, as <c>DXGI</c> enumerates it.</param>
    /// <param name="reason">Why the machine's choice could not be recorded, where it vanished between the choosing and the recording.</param>
    public static bool TryWrite(string card, out string reason)
    {
        // The name is cleaned before anything is opened. For example, "  Card A  " is recorded as
        // "Card A", while "   " becomes null and clears the recorded choice.
        string? choice = Clean(card);
        try
        {
            // `OpenSubKey(..., rights)` asks for only the rights the write needs.
            using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = root.OpenSubKey(
                KeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.QueryValues | RegistryRights.SetValue);
            if (key is null)
            {
                // The key is missing because Prepare has not been run, so there is nowhere to
                // record the choice.
                reason = "the host of this PC has not made the key of its choices";
                return false;
            }

            // A null choice is written as an empty string, which Read maps back to null.
            key.SetValue(ValueName, choice ?? string.Empty, RegistryValueKind.String);
            reason = string.Empty;
           return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // The exception's message becomes the reason given to the caller.
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    ///   Establishes the key's access rights: the machine's, its administrators' and those of
    ///   its interactive sessions.
    /// </summary>
    public static void Prepare()
    {
        var security = new RegistrySecurity();
        // Protection drops inherited rules, so only the three rules added here apply to the key.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(Rule(WellKnownSidType.LocalSystemSid, RegistryRights.FullControl));
        security.AddAccessRule(Rule(WellKnownSidType.BuiltinAdministratorsSid, RegistryRights.FullControl));
        // Interactive sessions get no SetValue right, which is what makes CanWrite and TryWrite
        // fail outside the service.
        security.AddAccessRule(Rule(
            WellKnownSidType.InteractiveSid,
            RegistryRights.QueryValues | RegistryRights.EnumerateSubKeys
                | RegistryRights.Notify | RegistryRights.ReadPermissions));

        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // The security passed here applies only when the key is newly created.
        using (root.CreateSubKey(KeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, security))
        {
            // Nothing is written here: a record of the adapter this service chose must never
            // stand for an adapter it has not.
        }

        // `CreateSubKey` leaves an existing key's security as it was, so it is set again here:
        // a key left by an earlier installation gets the same rights as a new one.
        //   https://learn.microsoft.com/en-us/windows/win32/api/winreg/nf-winreg-regcreatekeyexa
        using RegistryKey key = root.OpenSubKey(
            KeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryRights.ReadPermissions | RegistryRights.ChangePermissions)
            ?? throw new IOException("the key of the choices went away as it was made");
        // Applying the rules requires the ChangePermissions right requested above; this replaces
        // whatever rules an existing key carried.
        key.SetAccessControl(security);
    }

    /// <summary>One allowed principal with the rights it holds over the key and its contents</summary>
    private static RegistryAccessRule Rule(WellKnownSidType sid, RegistryRights rights) => new(
        new SecurityIdentifier(sid, null), rights,
        InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);

    /// <summary>The name as it is recorded, null where it is not worth recording</summary>
    private static string? Clean(string? name)
    {
        string? value = name?.Trim();
        // Values are trimmed first; an empty result or one longer than 256 characters gives null.
        // For example, a 257-character name is never recorded or returned.
        return string.IsNullOrEmpty(value) || value.Length > MaxNameLength ? null : value;
    }
}
