namespace Galnevia.Client.Devices.Printing.Native;

/// <summary>One queue <see href="https://learn.microsoft.com/windows/win32/api/winspool/ns-winspool-printer_info_2w">PRINTER_INFO_2W</see> told us about.</summary>
internal readonly record struct SpoolerQueue(string Name, string Port, string Driver, string Comment, string Location, uint Attributes, uint Status);

/// <summary>One job <see href="https://learn.microsoft.com/windows/win32/api/winspool/ns-winspool-job_info_2w">JOB_INFO_2W</see> told us about.</summary>
internal readonly record struct SpoolerJob(uint Id, string Document, string User, uint Status, uint TotalPages, uint PagesPrinted);
