/*
 * Reads how far Windows printing can support virtual queues without changing anything: the spooler
 * state, the presence and members of the print classes in the local StandardCimv2 WMI namespace,
 * the parameters of MSFT_Printer's add-by-adaptive-port method, and the WSD port adapter registry
 * subkeys. Failures from WMI, the registry or the service query are turned into Unknown, missing
 * or empty values, with a problem message where one applies, rather than thrown. LookAt fills a
 * caller-owned list with the add-method parameters as a side effect. CanMakeQueues combines the
 * findings into one yes or no.
 */
using System.ComponentModel;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// How the Windows printing provider stands — before anything is changed.
/// </summary>
/// <remarks>
/// <para>
/// Everything <see cref="PrintingDoctor"/> decides depends on whether these roots exist and
/// carry the methods and properties the virtual printer port needs.
/// </para>
/// </remarks>
public sealed record PrintSystemStatus(
    int WindowsBuild,
    SpoolerState Spooler,
    string? NamespaceProblem,
    IReadOnlyList<PrintSystemClassStatus> Classes,
    IReadOnlyList<string> AddMethodParameters,
    bool AssociationStoreReadable,
    int? Queues,
    int? Ports,
    IReadOnlyList<string> WsdAdapters)
{
    /// <summary>The classes the spooler's namespace must hold.</summary>
    public static readonly IReadOnlyList<string> ClassNames =
    [
        "MSFT_Printer",
        "MSFT_PrinterPort",
        "MSFT_AdaptivePrinterPort",
        "MSFT_PrintJob",
    ];

    /// <summary>
    /// The .\ host is the local machine.
    /// </summary>
    private const string NamespacePath = @"\\.\ROOT\StandardCimv2";
    private const string AddMethod = "AddByAdaptivePort";
    /// <summary>
    /// This key is opened under the 64-bit registry view.
    /// </summary>
    private const string WsdAdaptersKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\WSD Port\Adapters";

    /// <summary>The parameter the address rides in through.</summary>
    public const string AddressParameter = "IppUrl";

    /// <summary>
    /// This needs a running spooler, no namespace problem, every listed class present, and an
    /// add-method parameter whose name is exactly IppUrl. The name test matches the Name:Type
    /// entries that LookAt writes, using a case-sensitive comparison.
    /// </summary>
    public bool CanMakeQueues =>
        Spooler == SpoolerState.Running
        && NamespaceProblem is null
        && Classes.All(status => status.Exists)
        && AddMethodParameters.Any(parameter => parameter.StartsWith($"{AddressParameter}:", StringComparison.Ordinal));

    /// <summary>
    /// Only Win32Exception and InvalidOperationException become Unknown; any other exception
    /// propagates to the caller.
    /// </summary>
    private static SpoolerState ReadSpooler()
    {
        try
        {
            return SpoolerStatus.Read();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return SpoolerState.Unknown;
        }
    }

    private static PrintSystemClassStatus LookAt(
        ManagementScope scope,
        string name,
        List<string> addParameters)
    {
        try
        {
            using var cim = new ManagementClass(scope, new ManagementPath(name), null);
            var methods = cim.Methods.Cast<MethodData>().Select(method => method.Name).ToList();
            var properties = cim.Properties.Cast<PropertyData>().Select(property => property.Name).ToList();

            // Parameters are collected only for MSFT_Printer, and they are appended to the
            // caller's list, so looking at that class twice adds them twice.
            if (name == "MSFT_Printer" && methods.Contains(AddMethod))
            {
                using var parameters = cim.GetMethodParameters(AddMethod);
                // Each entry is the parameter name, a colon and its CIM type name.
                addParameters.AddRange(parameters.Properties.Cast<PropertyData>()
                    .Select(property => $"{property.Name}:{property.Type}"));
            }

            return new PrintSystemClassStatus(name, true, methods, properties, null);
        }
        catch (ManagementException ex) when (ex.ErrorCode is ManagementStatus.NotFound or ManagementStatus.InvalidClass)
        {
            return new PrintSystemClassStatus(name, false, [], [], null);
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            // Other WMI, COM or access failures also mark the class as missing, but they record
            // the exception type and message.
            return new PrintSystemClassStatus(name, false, [], [], $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static IReadOnlyList<string> ReadWsdAdapters()
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(WsdAdaptersKey);
            // A key that is absent and a read that fails both give an empty list, so an empty
            // result cannot tell these apart.
            return key is null ? [] : [.. key.GetSubKeyNames()];
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return [];
        }
    }
}

/// <summary>One class in the spooler's WMI namespace.</summary>
public sealed record PrintSystemClassStatus(
    string Name,
    bool Exists,
    IReadOnlyList<string> Methods,
    IReadOnlyList<string> Properties,
    string? Problem);
