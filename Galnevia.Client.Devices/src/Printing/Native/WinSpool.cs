/*
 * Binds the spooler calls of winspool.drv that the printer list and the print path make: the
 * queues (PRINTER_INFO_2W), the default printer, one queue by name, its jobs (JOB_INFO_2W), taking
 * a job back, and the driver's capability queries (DeviceCapabilitiesW). Every buffer the spooler
 * fills is read at once into managed records and freed; no native memory outlives a call.
 */
using System.Runtime.InteropServices;

namespace Galnevia.Client.Devices.Printing.Native;

/// <summary>
/// The spooler's calls, each answering in managed records.
/// </summary>
internal static unsafe partial class WinSpool
{
    /// <summary>DC_PAPERS: the paper codes, one WORD each.</summary>
    public const ushort DC_PAPERS = 2;

    /// <summary>DC_PAPERSIZE: the paper sizes, one POINT in tenths of a millimetre each.</summary>
    public const ushort DC_PAPERSIZE = 3;

    /// <summary>DC_DUPLEX: 1 where the printer prints both sides.</summary>
    public const ushort DC_DUPLEX = 7;

    /// <summary>DC_ENUMRESOLUTIONS: the resolutions, two LONGs each.</summary>
    public const ushort DC_ENUMRESOLUTIONS = 13;

    /// <summary>DC_PAPERNAMES: the paper names, 64 WCHARs each.</summary>
    public const ushort DC_PAPERNAMES = 16;

    /// <summary>DC_COPIES: the most copies a job may ask for.</summary>
    public const ushort DC_COPIES = 18;

    /// <summary>DC_COLLATE: 1 where the printer collates.</summary>
    public const ushort DC_COLLATE = 22;

    /// <summary>DC_COLORDEVICE: 1 where the printer prints colour.</summary>
    public const ushort DC_COLORDEVICE = 32;

    private const uint PrinterEnumLocal = 0x00000002;
    private const uint PrinterEnumConnections = 0x00000004;
    private const uint JobControlDelete = 5;
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>Every queue of this user: the local ones and the connections to shared ones.</summary>
    public static IReadOnlyList<SpoolerQueue> EnumerateQueues()
    {
        const uint flags = PrinterEnumLocal | PrinterEnumConnections;
        var queues = new List<SpoolerQueue>();
        // The first call only says how large the buffer must be; a queue added meanwhile makes the
        // second one ask for more, and it is tried again.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            EnumPrinters(flags, null, 2, 0, 0, out var needed, out _);
            var buffer = Marshal.AllocHGlobal((nint)Math.Max(needed, 1u));
            try
            {
                if (!EnumPrinters(flags, null, 2, buffer, needed, out _, out var returned))
                {
                    if (Marshal.GetLastPInvokeError() == ErrorInsufficientBuffer)
                    {
                        continue;
                    }

                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError());
                }

                var records = (PrinterInfo2*)buffer;
                for (var index = 0; index < returned; index++)
                {
                    queues.Add(ToQueue(records[index]));
                }

                return queues;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        throw new System.ComponentModel.Win32Exception(ErrorInsufficientBuffer);
    }

    /// <summary>The user's default printer, or null when there is none.</summary>
    public static string? GetDefaultPrinterName()
    {
        uint size = 0;
        GetDefaultPrinter(null, ref size);
        if (size == 0)
        {
            return null;
        }

        var name = new char[size];
        fixed (char* text = name)
        {
            return GetDefaultPrinter(text, ref size) ? new string(text) : null;
        }
    }

    /// <summary>One queue by its name, or null with the Windows error that said why not.</summary>
    public static (SpoolerQueue? Queue, int Failure) ReadQueue(string printerName)
    {
        if (!OpenPrinter(printerName, out var printer, 0))
        {
            return (null, Marshal.GetLastPInvokeError());
        }

        try
        {
            GetPrinter(printer, 2, 0, 0, out var needed);
            if (needed == 0)
            {
                return (null, Marshal.GetLastPInvokeError());
            }

            var buffer = Marshal.AllocHGlobal((nint)needed);
            try
            {
                return GetPrinter(printer, 2, buffer, needed, out _)
                    ? (ToQueue(*(PrinterInfo2*)buffer), 0)
                    : (null, Marshal.GetLastPInvokeError());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>The jobs in a queue now; none when the queue cannot be read.</summary>
    public static IReadOnlyList<SpoolerJob> EnumerateJobs(string printerName)
    {
        var jobs = new List<SpoolerJob>();
        if (!OpenPrinter(printerName, out var printer, 0))
        {
            return jobs;
        }

        try
        {
            EnumJobs(printer, 0, uint.MaxValue, 2, 0, 0, out var needed, out _);
            if (needed == 0)
            {
                return jobs;
            }

            var buffer = Marshal.AllocHGlobal((nint)needed);
            try
            {
                if (!EnumJobs(printer, 0, uint.MaxValue, 2, buffer, needed, out _, out var returned))
                {
                    return jobs;
                }

                var records = (JobInfo2*)buffer;
                for (var index = 0; index < returned; index++)
                {
                    var job = records[index];
                    jobs.Add(new SpoolerJob(job.JobId, Text(job.Document), Text(job.UserName),
                        job.Status, job.TotalPages, job.PagesPrinted));
                }

                return jobs;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>Takes a job out of a queue; false when the spooler would not.</summary>
    public static bool DeleteJob(string printerName, uint jobId)
    {
        if (!OpenPrinter(printerName, out var printer, 0))
        {
            return false;
        }

        try
        {
            return SetJob(printer, jobId, 0, 0, JobControlDelete);
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>The driver's answer to a capability that is one number; -1 when it gives none.</summary>
    public static int Capability(string printerName, ushort capability) =>
        DeviceCapabilities(printerName, null, capability, 0, 0);

    /// <summary>
    /// The records of a capability that is a list, <paramref name="recordBytes"/> each, with their
    /// count; a list longer than <paramref name="maxRecords"/> is cut there, and a failed query is
    /// an empty one.
    /// </summary>
    public static byte[] CapabilityList(string printerName, ushort capability, int recordBytes, int maxRecords, out int count)
    {
        count = 0;
        var reported = DeviceCapabilities(printerName, null, capability, 0, 0);
        if (reported <= 0)
        {
            return [];
        }

        // The driver writes every record it has, so the buffer holds them all even when fewer are
        // kept.
        var records = new byte[(long)reported * recordBytes];
        fixed (byte* output = records)
        {
            var written = DeviceCapabilities(printerName, null, capability, (nint)output, 0);
            if (written <= 0)
            {
                return [];
            }

            count = Math.Min(Math.Min(written, reported), maxRecords);
        }

        return records;
    }

    private static SpoolerQueue ToQueue(in PrinterInfo2 info) => new(
        Text(info.PrinterName), Text(info.PortName), Text(info.DriverName), Text(info.Comment),
        Text(info.Location), info.Attributes, info.Status);

    private static string Text(nint value) => value == 0 ? string.Empty : Marshal.PtrToStringUni(value) ?? string.Empty;

    /// <summary>PRINTER_INFO_2W.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo2
    {
        public nint ServerName;
        public nint PrinterName;
        public nint ShareName;
        public nint PortName;
        public nint DriverName;
        public nint Comment;
        public nint Location;
        public nint DevMode;
        public nint SepFile;
        public nint PrintProcessor;
        public nint Datatype;
        public nint Parameters;
        public nint SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }

    /// <summary>JOB_INFO_2W.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JobInfo2
    {
        public uint JobId;
        public nint PrinterName;
        public nint MachineName;
        public nint UserName;
        public nint Document;
        public nint NotifyName;
        public nint Datatype;
        public nint PrintProcessor;
        public nint Parameters;
        public nint DriverName;
        public nint DevMode;
        public nint StatusText;
        public nint SecurityDescriptor;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint StartTime;
        public uint UntilTime;
        public uint TotalPages;
        public uint Size;
        public SystemTime Submitted;
        public uint Time;
        public uint PagesPrinted;
    }

    /// <summary>SYSTEMTIME.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [LibraryImport("winspool.drv", EntryPoint = "EnumPrintersW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EnumPrinters(uint flags, string? name, uint level, nint buffer, uint size, out uint needed, out uint returned);

    [LibraryImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetDefaultPrinter(char* buffer, ref uint size);

    [LibraryImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenPrinter(string name, out nint printer, nint defaults);

    [LibraryImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ClosePrinter(nint printer);

    [LibraryImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetPrinter(nint printer, uint level, nint buffer, uint size, out uint needed);

    [LibraryImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EnumJobs(nint printer, uint firstJob, uint jobs, uint level, nint buffer, uint size, out uint needed, out uint returned);

    [LibraryImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetJob(nint printer, uint jobId, uint level, nint job, uint command);

    [LibraryImport("winspool.drv", EntryPoint = "DeviceCapabilitiesW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial int DeviceCapabilities(string device, string? port, ushort capability, nint output, nint devMode);
}
