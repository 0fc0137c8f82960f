/*
 * Adds, lists and deletes the host's print queues, ports and jobs, and forwards the spooler and
 * association questions to SpoolerStatus and PrintAssociationStore. Every operation connects a
 * fresh scope, then enumerates a class or invokes a provider method, whose ReturnValue becomes a
 * status. Listings record each instance's relative path as SystemKey, and the remove methods need
 * that key, so queues and ports must come from a listing before they can be deleted. Management,
 * COM and access failures become statuses through Failure, or a PrintQueueException for the
 * listings; all other exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Galnevia.Host.Platform.Printing;

/// <summary>
/// Manages the system print queues and ports of one host through the CIM interface
/// (<c>ROOT\StandardCimv2</c>, classes <c>MSFT_Printer</c>, <c>MSFT_PrinterPort</c> and
/// <c>MSFT_PrintJob</c>).
/// </summary>
/// <remarks>
/// Every call is a round trip that opens its own management session with a response timeout. The
/// type keeps no state between calls.
/// </remarks>
internal sealed class WmiPrintQueueSystem : IPrintQueueSystem
{
    /// <summary>
    /// The path of the management scope with the print classes.
    /// </summary>
    private const string NamespacePath = @"\\.\ROOT\StandardCimv2";

    /// <summary>
    /// The printer class.
    /// </summary>
    private const string PrinterClass = "MSFT_Printer";

    /// <summary>
    /// The printer port class.
    /// </summary>
    private const string PortClass = "MSFT_PrinterPort";

    /// <summary>
    /// The print job class.
    /// </summary>
    private const string JobClass = "MSFT_PrintJob";

    /// <summary>
    /// The printer provider method that creates a queue and the port that serves it.
    /// </summary>
    private const string AddMethod = "AddByAdaptivePort";

    /// <summary>
    /// The name of the free text parameter of the adaptive add.
    /// </summary>
    private const string LocationParameter = "Location";

    /// <summary>
    /// The print job provider method that lists the jobs of a queue.
    /// </summary>
    private const string ListJobsMethod = "GetByName";

    /// <summary>
    /// The print job provider method that deletes one job.
    /// </summary>
    private const string DeleteJobMethod = "DeleteJobById";

    /// <summary>
    /// The root of the WSD port registry settings, read under the 64-bit view;
    /// see <see cref="AddRegistryValues"/>.
    /// </summary>
    private const string WsdPortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\WSD Port\Ports";

    /// <summary>
    /// The longest single value captured into a record, in characters.
    /// </summary>
    private const int MaxValueChars = 1024;

    /// <summary>
    /// The response timeout set on every management session; see <see cref="Connect"/>.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The name of a WSD printer port: <c>WSD-{uuid}</c>.
    /// </summary>
    private static readonly Regex WsdPortName = new(
        @"^WSD-[0-9A-Fa-f]{8}(-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <inheritdoc />
    public PrintQueueResult AddIppQueue(Uri printerUrl, string location)
    {
        // Both arguments are checked before any connection is made, so a blank location throws
        // even when the provider method has no Location parameter to receive it.
        ArgumentNullException.ThrowIfNull(printerUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(location);

        if (!PrintQueueUrl.TryParse(printerUrl.AbsoluteUri, out _, out _))
        {
            // Only the printer addresses of the host are added; an arbitrary network destination
            // is refused.
            throw new ArgumentException(
                "Only the address of a printer of the host is added.",
                nameof(printerUrl));
        }

        try
        {
            using var printerClass = new ManagementClass(
                Connect(),
                new ManagementPath(PrinterClass),
                null);
            using var arguments = printerClass.GetMethodParameters(AddMethod);
            arguments["IppUrl"] = printerUrl.AbsoluteUri;
            // Location is set only when the method's input signature declares it; otherwise the
            // location is dropped without an error.
            if (arguments.Properties.Cast<PropertyData>().Any(property => property.Name == LocationParameter))
            {
                arguments[LocationParameter] = location;
            }

            using var result = printerClass.InvokeMethod(AddMethod, arguments, null);
            var code = ReturnCode(result);
            // A missing ReturnValue also reads as 0 and counts as success; any other code is
            // passed on together with the method name.
            return code == 0
                ? PrintQueueResult.Ok
                : PrintQueueResult.FromCode(code, "MSFT_Printer.AddByAdaptivePort");
        }
        catch (Exception ex) when (IsSystemFailure(ex))
        {
            return Failure(ex, "MSFT_Printer.AddByAdaptivePort");
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<PrintQueueRecord> ListQueues()
    {
        try
        {
            var management = Connect();
            var queues = new List<PrintQueueRecord>();
            using var searcher = new ManagementObjectSearcher(
                management,
                new ObjectQuery("SELECT * FROM " + PrinterClass),
                Enumeration());
            using var instances = searcher.Get();
            foreach (ManagementBaseObject instance in instances)
            {
                using (instance)
                {
                    // Missing or unreadable properties become empty text or 0 instead of failing
                    // the listing. JobCount is a uint and Math.Min compares it as long, so
                    // 4294967295 becomes 2147483647 rather than wrapping negative.
                    queues.Add(new PrintQueueRecord(
                        Text(instance, "Name"),
                        Text(instance, "PortName"),
                        Text(instance, "DriverName"),
                        (int)Math.Min(Number(instance, "JobCount"), int.MaxValue),
                        Number(instance, "PrinterStatus"),
                        Text(instance, LocationParameter))
                    {
                        // SystemKey stays null when the instance is not a full ManagementObject,
                        // and Delete refuses such a record with an ArgumentException.
                        SystemKey = (instance as ManagementObject)?.Path.RelativePath,
                    });
                }
            }

            return queues;
        }
        catch (Exception ex) when (IsSystemFailure(ex))
        {
            // The listing throws rather than returning a status because its result is the records.
            // The status built by Failure and the original exception travel inside the
            // PrintQueueException.
            throw new PrintQueueException(Failure(ex, "listing the print queues"), ex);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<PrintPortRecord> ListPorts()
    {
        try
        {
            var management = Connect();
            var ports = new List<PrintPortRecord>();
            using var searcher = new ManagementObjectSearcher(
                management,
                new ObjectQuery("SELECT * FROM " + PortClass),
                Enumeration());
            using var instances = searcher.Get();
            foreach (ManagementBaseObject instance in instances)
            {
                using (instance)
                {
                    var name = Text(instance, "Name");
                    var monitor = Text(instance, "PortMonitor");
                    // Keys compare case-insensitively, so names that differ only by case keep the
                    // later value. The "(class)" entry records the instance's CIM class name.
                    var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["(class)"] = instance.ClassPath.ClassName,
                    };
                    foreach (PropertyData data in instance.Properties)
                    {
                        var value = ValueText(data.Value);
                        // Null, empty and unrenderable values are left out, so every entry has
                        // text.
                        if (value is { Length: > 0 })
                        {
                            properties[data.Name] = value;
                        }
                    }

                    // The settings of a WSD port are not exposed as instance properties; they are
                    // read from the registry key of the WSD port monitor, keyed by the port name.
                    if (monitor.Contains("WSD", StringComparison.OrdinalIgnoreCase) && WsdPortName.IsMatch(name))
                    {
                        // Only names that match WsdPortName get here, so the name appended to the
                        // registry path holds just "WSD-", hex digits and hyphens and cannot add
                        // further path segments.
                        AddRegistryValues(name, properties);
                    }

                    ports.Add(new PrintPortRecord(name, monitor, properties)
                    {
                        SystemKey = (instance as ManagementObject)?.Path.RelativePath,
                    });
                }
            }

            return ports;
        }
        catch (Exception ex) when (IsSystemFailure(ex))
        {
            throw new PrintQueueException(Failure(ex, "listing the print ports"), ex);
        }
    }

    /// <inheritdoc />
    public PrintQueueResult RemoveJobs(PrintQueueRecord queue)
    {
        ArgumentNullException.ThrowIfNull(queue);
        try
        {
            // The one class object serves both the listing call and every delete call below.
            using var jobClass = new ManagementClass(Connect(), new ManagementPath(JobClass), null);
            var identifiers = new List<uint>();
            // The identifiers are collected first, and the listing's argument and result objects
            // are disposed before any delete. Jobs queued after this listing are not touched.
            using (var arguments = jobClass.GetMethodParameters(ListJobsMethod))
            {
                arguments["PrinterName"] = queue.Name;
                using var result = jobClass.InvokeMethod(ListJobsMethod, arguments, null);
                var code = ReturnCode(result);
                if (code != 0)
                {
                    return PrintQueueResult.FromCode(code, "MSFT_PrintJob.GetByName");
                }

                // Jobs come back in the cmdletOutput array. A missing or non-array output leaves
                // the list empty, and items that are not management objects are skipped.
                if (result?["cmdletOutput"] is Array jobs)
                {
                    foreach (var item in jobs.OfType<ManagementBaseObject>())
                    {
                        using (item)
                        {
                            identifiers.Add(Number(item, "Id"));
                        }
                    }
                }
            }

            // Every delete is attempted whatever happened to the earlier ones; failures are only
            // counted.
            var failed = 0;
            foreach (var identifier in identifiers)
            {
                using var deleteParameters = jobClass.GetMethodParameters(DeleteJobMethod);
                deleteParameters["PrinterName"] = queue.Name;
                deleteParameters["ID"] = identifier;
                using var deleted = jobClass.InvokeMethod(DeleteJobMethod, deleteParameters, null);
                if (ReturnCode(deleted) != 0)
                {
                    failed++;
                }
            }

            // Example: an empty queue gives Ok with "0 job(s) removed". Five jobs of which two
            // fail give the unspecified-failure code 0x80004005 with "2 of 5 could not be
            // removed".
            return failed == 0
                ? new PrintQueueResult(PrintQueueOutcome.Ok, 0, $"{identifiers.Count} job(s) removed")
                : PrintQueueResult.FromCode(
                    unchecked((int)0x80004005),
                    "removing the jobs of the queue",
                    $"{failed} of {identifiers.Count} could not be removed");
        }
        catch (Exception ex) when (IsSystemFailure(ex))
        {
            return Failure(ex, "removing the jobs of the queue");
        }
    }

    /// <inheritdoc />
    public PrintQueueResult RemoveQueue(PrintQueueRecord queue)
    {
        ArgumentNullException.ThrowIfNull(queue);
        return Delete(queue.SystemKey, "removing the print queue");
    }

    /// <inheritdoc />
    public PrintQueueResult RemovePort(PrintPortRecord port)
    {
        ArgumentNullException.ThrowIfNull(port);
        return Delete(port.SystemKey, "removing the print port");
    }

    /// <inheritdoc />
    public SpoolerState GetSpoolerState()
    {
        return SpoolerStatus.Read();
    }

    /// <inheritdoc />
    public bool? IsPrinterRemembered(Guid printerUuid)
    {
        return PrintAssociationStore.Contains(printerUuid);
    }

    /// <summary>
    /// Deletes one object by the path that the enumeration gave it.
    /// </summary>
    private static PrintQueueResult Delete(string? objectPath, string what)
    {
        // A record without a SystemKey did not come from a listing; this counts as a caller error
        // and is thrown, not returned as a status.
        if (string.IsNullOrEmpty(objectPath))
        {
            throw new ArgumentException("The object was not listed by the system and has no path.");
        }

        try
        {
            using var management = new ManagementObject(Connect(), new ManagementPath(objectPath), null);
            management.Delete();
            return PrintQueueResult.Ok;
        }
        catch (ManagementException ex) when ((int)ex.ErrorCode == unchecked((int)0x80041002))
        {
            // The object is already gone - the desired state is reached.
            return PrintQueueResult.Ok;
        }
        catch (Exception ex) when (IsSystemFailure(ex))
        {
            // The not-found filter above must stay before this general one; otherwise an
            // already-deleted object would be reported as a failure.
            return Failure(ex, what);
        }
    }

    /// <summary>
    /// The return value of an extrinsic method call; the provider methods return their status as an
    /// unsigned integer.
    /// </summary>
    private static int ReturnCode(ManagementBaseObject? output)
    {
        return ReturnCodeOf(output?["ReturnValue"]);
    }

    /// <summary>
    /// The unsigned integer of a return value as the provider sent it; separated from
    /// <see cref="ReturnCode"/> because a management object cannot be built without a connection.
    /// </summary>
    internal static int ReturnCodeOf(object? returnValue)
    {
        // Example: a provider value of 0x80041002 (2147749890 as uint) becomes the int
        // -2147217406. A missing value reads as 0, the success code.
        return returnValue is null
            ? 0
            : unchecked((int)Convert.ToUInt32(returnValue, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The management scope of the print providers with a response timeout.
    /// </summary>
    private static ManagementScope Connect()
    {
        // A new scope is built and connected on every call. A failed Connect throws a
        // ManagementException or COMException, which the callers' IsSystemFailure filters catch.
        var options = new ConnectionOptions { Timeout = ConnectTimeout };
        var scope = new ManagementScope(NamespacePath, options);
        scope.Connect();
        return scope;
    }

    /// <summary>
    /// The options of the enumerations: forward-only, blocking, in blocks of 64 and with the
    /// response timeout.
    /// </summary>
    private static System.Management.EnumerationOptions Enumeration()
    {
        // Forward-only results can be walked once, which the single foreach in each listing does.
        // Get waits for the query instead of returning at once, and instances arrive 64 per batch.
        return new System.Management.EnumerationOptions
        {
            Rewindable = false,
            ReturnImmediately = false,
            BlockSize = 64,
            Timeout = ConnectTimeout,
        };
    }

    /// <summary>
    /// Whether an exception comes from the management layer or the system; programming errors
    /// propagate.
    /// </summary>
    internal static bool IsSystemFailure(Exception ex)
    {
        // ArgumentException, InvalidOperationException and other programming errors do not match,
        // so they escape every catch clause that uses this filter.
        return ex is ManagementException or COMException or UnauthorizedAccessException;
    }

    /// <summary>
    /// Converts a failure into a failed status, keeping the code that the exception carries; a
    /// management or COM failure without a code is reported as unspecified failure, any other
    /// failure as access denied.
    /// </summary>
    internal static PrintQueueResult Failure(Exception ex, string what)
    {
        // Example: a ManagementException whose ErrorCode is 0 yields 0x80004005 through
        // FailureCode. An UnauthorizedAccessException, the only other type IsSystemFailure admits,
        // yields 0x80070005 with its own message.
        return ex switch
        {
            ManagementException management => PrintQueueResult.FromCode(
                FailureCode(unchecked((int)management.ErrorCode)),
                what,
                management.Message),
            COMException com => PrintQueueResult.FromCode(FailureCode(com.HResult), what, com.Message),
            _ => PrintQueueResult.FromCode(unchecked((int)0x80070005), what, ex.Message),
        };
    }

    /// <summary>
    /// Zero is replaced because callers read it as success, so a failure must never carry it.
    /// </summary>
    private static int FailureCode(int code)
    {
        return code == 0 ? unchecked((int)0x80004005) : code;
    }

    /// <summary>
    /// Indexing a property the class does not define throws a ManagementException. Mapping that to
    /// empty text lets optional properties such as Location be asked of any instance.
    /// </summary>
    private static string Text(ManagementBaseObject item, string property)
    {
        try
        {
            return ValueText(item[property]);
        }
        catch (ManagementException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Missing, null, non-numeric or out-of-range values all read as 0. For example, the string
    /// "abc" throws FormatException and a negative number throws OverflowException, and both return
    /// 0.
    /// </summary>
    private static uint Number(ManagementBaseObject item, string property)
    {
        try
        {
            var value = item[property];
            return value is null ? 0u : Convert.ToUInt32(value, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is ManagementException or FormatException or InvalidCastException or OverflowException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The text of one management value; strings, arrays and convertible values are rendered to
    /// invariant text, cut to <see cref="MaxValueChars"/>.
    /// </summary>
    internal static string ValueText(object? value)
    {
        // Example: a string array {"A","B"} becomes "A; B", a uint 7 becomes "7", and an embedded
        // object that is not IConvertible becomes empty text.
        string text = value switch
        {
            null => string.Empty,
            string s => s,
            Array array => string.Join("; ", array.Cast<object>().Select(
                item => Convert.ToString(item, CultureInfo.InvariantCulture)!)),
            IConvertible convertible => convertible.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            _ => string.Empty,
        };
        // A 1500-character value is kept as its first 1024 characters.
        return text.Length <= MaxValueChars ? text : text[..MaxValueChars];
    }

    /// <summary>
    /// Adds the port settings kept under
    /// <c>Control\Print\Monitors\WSD Port\Ports\{portName}</c>, read under the 64-bit view, as
    /// <c>registry:</c> entries.
    /// </summary>
    private static void AddRegistryValues(string portName, Dictionary<string, string> properties)
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same key as a 64-bit one, not its
            // redirected copy.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(WsdPortsKey + "\\" + portName);
            if (key is null)
            {
                return;
            }

            // If reading fails part way, the entries added so far stay in the dictionary.
            foreach (var valueName in key.GetValueNames())
            {
                var raw = key.GetValue(valueName);
                // String values arrive as string, multi-string values as string[], binary values
                // as byte[] and numbers boxed; each is rendered to text, and empty results are
                // skipped below.
                var text = raw switch
                {
                    string s => s,
                    string[] strings => string.Join("; ", strings),
                    byte[] bytes => BinaryText(bytes),
                    null => string.Empty,
                    _ => Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty,
                };
                if (text.Length > 0)
                {
                    // The "registry:" prefix keeps these entries apart from instance properties
                    // that have the same names.
                    properties["registry:" + valueName] = text.Length > MaxValueChars
                        ? text[..MaxValueChars]
                        : text;
                }
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // An unreadable key must not take the listing down.
        }
    }

    /// <summary>
    /// The text of a REG_BINARY value, decoded both as UTF-16 and as UTF-8; characters outside
    /// printable ASCII are replaced by spaces, and both readings are returned when both have text.
    /// </summary>
    internal static string BinaryText(byte[] bytes)
    {
        // Printable ASCII from space to tilde is kept. Every other character, including NUL and
        // the replacement character for undecodable bytes, becomes a space.
        static string printable(string text)
        {
            return new string(text.Select(c => c is >= ' ' and < '\u007f' ? c : ' ').ToArray());
        }

        // UTF-16 is tried only with at least two bytes. An odd trailing byte decodes to a
        // replacement character and so becomes a space.
        var wide = bytes.Length >= 2 ? printable(Encoding.Unicode.GetString(bytes)).Trim() : string.Empty;
        var narrow = printable(Encoding.UTF8.GetString(bytes)).Trim();

        // Example: bytes 41 00 42 00 give "AB" as UTF-16 and "A B" as UTF-8, once the NULs become
        // spaces and trimming applies, so the result is "AB | A B".
        return wide.Length > 0 && narrow.Length > 0
            ? wide + " | " + narrow
            : wide.Length > 0 ? wide : narrow;
    }
}
