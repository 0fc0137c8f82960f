/*
 * Builds every REST path the host exposes as relative strings. Fixed endpoints are constants
 * joined to the shared prefix. Per-resource paths are methods that escape each caller-supplied
 * segment with Uri.EscapeDataString before inserting it. Nested routes are composed from their
 * parent helpers: Device feeds UpdateDevice, DeviceLabel, LeaveDevice, WindowsPairs and
 * CollectLogs, and AdminReport feeds AdminReportFile. The public pages and the header names sit
 * outside the prefix.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>The host role's REST API, relative to its client base address.</summary>
public static class RestRoutes
{
    /// <summary>
    /// Every API route below is built on this prefix by constant concatenation, so changing it
    /// moves all of them at once; the download and admin pages do not use it.
    /// </summary>
    public const string Prefix = "/api/v1";

    public const string Accounts = Prefix + "/accounts";
    public const string Login = Prefix + "/auth/login";

    /// <summary>Client authentication settings; anonymous, unlike the account endpoints.</summary>
    public const string AuthConfig = Prefix + "/auth/config";

    public const string Devices = Prefix + "/devices";
    public const string EnrollDevice = Prefix + "/devices/enroll";
    /// <summary>
    /// Escaping keeps an id containing a slash, space or question mark inside one path segment, so
    /// an id "a/b" becomes "/api/v1/devices/a%2Fb" rather than adding a segment. The nested device
    /// routes below all build on this result and share that escaping.
    /// </summary>
    public static string Device(string deviceId) => $"{Devices}/{Uri.EscapeDataString(deviceId)}";

    public static string UpdateDevice(string deviceId) => $"{Device(deviceId)}/update";

    public static string DeviceLabel(string deviceId) => $"{Device(deviceId)}/label";
    public static string LeaveDevice(string deviceId) => $"{Device(deviceId)}/leave";
    public static string WindowsPairs(string deviceId) => $"{Device(deviceId)}/windows-pairs";

    /// <summary>
    /// Enrollment tokens. Creating, listing and revoking tokens requires the admin key; enrolling
    /// with a token requires nothing but the token itself.
    /// </summary>
    public const string EnrollmentCodes = Prefix + "/devices/enrollment-codes";
    public const string EnrollWithCode = Prefix + "/devices/enroll-with-code";

    public const string Health = Prefix + "/health";

    /// <summary>
    /// Current persisted host-shutdown marker for each device. The endpoint is anonymous, matching
    /// <see cref="Health"/>: the marker carries no secret, and SSE already uses the same audience.
    /// </summary>
    public const string HostLifecycle = Prefix + "/host/lifecycle";
    public const string AdminHostLifecycle = Prefix + "/admin/host-lifecycle";
    public const string Updates = Prefix + "/updates";
    /// <summary>
    /// A qualified channel such as "dev-mac-arm64" from UpdateChannels passes through escaping
    /// unchanged, since it is only letters, digits and hyphens.
    /// </summary>
    public static string UpdateLatest(string channel) => $"{Updates}/{Uri.EscapeDataString(channel)}/latest";
    /// <summary>
    /// The channel and the file name are escaped separately, so neither can add a path segment of
    /// its own.
    /// </summary>
    public static string UpdateFile(string channel, string fileName) =>
        $"{Updates}/{Uri.EscapeDataString(channel)}/{Uri.EscapeDataString(fileName)}";
    public const string Sessions = Prefix + "/sessions";

    public const string AddedPcs = Prefix + "/added-pcs";
    public static string AddedPc(string number) => $"{AddedPcs}/{Uri.EscapeDataString(number)}";

    public const string Vault = Prefix + "/vault";
    public static string VaultItem(string itemId) => $"{Vault}/items/{Uri.EscapeDataString(itemId)}";

    /// <summary>The public download page and the two builds it offers.</summary>
    public const string DownloadPage = "/";
    public const string Download = "/download";    // Windows x64, still the address already printed
    public const string DownloadMac = "/download/mac";

    /// <summary>Log uploads. See <see cref="LogReportRequest"/> for why it is two steps.</summary>
    public const string Reports = Prefix + "/reports";
    public static string ReportFile(string reportId) => $"{Reports}/{Uri.EscapeDataString(reportId)}/file";
    public static string CollectLogs(string deviceId) => $"{Device(deviceId)}/collect-logs";

    /// <summary>
    /// The console's web UI entry and the JSON API behind it. All of it is behind the admin key;
    /// the page itself holds no secret, so it can send users to the same place with nothing in the URL.
    /// </summary>
    public const string Admin = Prefix + "/admin";
    public const string AdminOverview = Prefix + "/admin/overview";
    public const string AdminReports = Prefix + "/admin/reports";
    public static string AdminReport(string reportId) => $"{AdminReports}/{Uri.EscapeDataString(reportId)}";
    public static string AdminReportFile(string reportId) => $"{AdminReport(reportId)}/file";
    public const string AdminDevices = Prefix + "/admin/devices";
    /// <summary>
    /// Escapes the device id directly rather than going through Device, yielding
    /// "/api/v1/admin/devices/{id}/collect-logs".
    /// </summary>
    public static string AdminCollectLogs(string deviceId) => $"{AdminDevices}/{Uri.EscapeDataString(deviceId)}/collect-logs";

    /// <summary>The page itself, outside the API prefix so it can never collide with a resource name.</summary>
    public const string AdminPage = "/admin";

    /// <summary>Device id for device-authenticated calls; the secret is issued at enrollment.</summary>
    public const string DeviceIdHeader = "X-Device-Id";
    /// <summary>
    /// Sent together with DeviceIdHeader on device-authenticated calls.
    /// </summary>
    public const string DeviceSecretHeader = "X-Device-Secret";

    public const string AdminKeyHeader = "X-Admin-Key";
}
