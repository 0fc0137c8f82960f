/*
 * Turns a VirtualCameraStatus probe into a verdict with a reason and warnings. Judge checks in a
 * fixed order: the Windows build first, taking the DirectShow path on older builds, then the
 * virtual camera API, software source support, the FrameServer service and the media source
 * registration. The first failure returns through Refused with no warnings. IsUsable and
 * DescribeRegistration hold the registration rules. Kind is set only on the DirectShow success;
 * every other result keeps its default.
 */
using Galnevia.Host.Platform.Camera;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>Whether this Windows can show a virtual camera of Galnevia, and what is missing otherwise.</summary>
/// <param name="IsAvailable">Whether every requirement is met.</param>
/// <param name="Reason">Why not, in the words of the support report; empty when available.</param>
/// <param name="Warnings">Conditions that do not stop the service, for example Smart App Control.</param>
internal sealed record CameraAvailability(bool IsAvailable, string Reason,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// What to do about an unregistered or broken media source. The same wording describes the software source of a
    /// supervised Galnevia installation and the hardware source of a laboratory layout, because the fix is the same:
    /// run the installer again with a build that carries the media source.
    /// </summary>
    internal const string InstallHint = "prepare this PC again with a build of Galnevia that carries the media source " +
        "('Galnevia setup' of the downloaded file; in a lab layout 'Galnevia install' from an elevated prompt, with " +
        "the media source in the folder 'camera' beside the executable)";

    /// <summary>
    /// Which way of showing a video reaches a remote client: the virtual camera of Windows 11, or the DirectShow
    /// device a program of an older Windows opens.
    /// </summary>
    public VirtualCameraKind Kind { get; init; }

    /// <summary>
    /// Judges the probe of Galnevia.Host.Platform.Camera.VirtualCameraApi.Evaluate in one place, so the decision and
    /// its tests do not depend on the machine the tests run on.
    /// </summary>
    /// <exception cref="ArgumentNullException">When the status is not given.</exception>
    public static CameraAvailability Judge(VirtualCameraStatus status)
    {
        // A null status throws rather than being read as refused.
        ArgumentNullException.ThrowIfNull(status);

        // Before the minimum build there is no virtual camera to rely on: the DirectShow camera of Galnevia stands
        // in for it, and without a usable one the camera is refused.
        if (status.WindowsBuild < status.MinimumBuild)
        {
            var cause = $"Windows build {status.WindowsBuild} is older than {status.MinimumBuild}, the first one " +
                        "virtual cameras were verified on";
            // A missing DirectShow report refuses with the build cause alone, without the install
            // hint.
            if (status.DirectShow is not { } directShow)
            {
                return Refused(cause);
            }

            if (!directShow.Native.IsUsable)
            {
                return Refused($"{cause}, and the DirectShow camera of Galnevia is not usable: " +
                               $"{directShow.Detail}; {InstallHint}");
            }

            var directShowWarnings = new List<string>();
            // A 32-bit view that is not usable only adds a warning; the camera still counts as
            // available with the DirectShow kind.
            if (!directShow.Wow64.IsUsable)
            {
                directShowWarnings.Add("32-bit programs do not find the camera: " + directShow.Wow64.Detail);
            }

            return new CameraAvailability(true, string.Empty, directShowWarnings)
            {
                Kind = VirtualCameraKind.DirectShow
            };
        }

        // From here the build is at least MinimumBuild; a build equal to the minimum already
        // passed the check above.
        if (!status.ApiAvailable)
        {
            return Refused("this Windows has no virtual camera API (" + status.ApiDetail + ")");
        }

        if (status.SoftwareSourceSupported == false)
        {
            return Refused("Windows says that it does not support a virtual camera with a software source");
        }

        // Only an entry named FrameServer, compared ignoring case, can refuse. The first such
        // entry that is not installed or disabled ends the loop with a refusal, and other services
        // are ignored.
        foreach (var service in status.Services)
        {
            if (string.Equals(service.Name, "FrameServer", StringComparison.OrdinalIgnoreCase) &&
                (service.State == "not installed" || service.StartType == "Disabled"))
            {
                // The state check comes first, so a service that is both not installed and
                // disabled is reported as not installed.
                return Refused("the camera service " + service.Name + " is " +
                               (service.State == "not installed" ? "not installed" : "disabled"));
            }
        }

        var registration = status.Registration;
        // The shared IsUsable rule decides here, and the reason joins the state description and
        // InstallHint with "; ".
        if (!IsUsable(registration))
        {
            return Refused(DescribeRegistration(registration) + "; " + InstallHint);
        }

        var warnings = new List<string>();
        // Only the exact, case-sensitive value Enforcement warns; any other value adds nothing.
        if (string.Equals(status.SmartAppControl, "Enforcement", StringComparison.Ordinal))
        {
            warnings.Add("Smart App Control is enforcing: Windows may refuse to load a media source that is " +
                         "not signed");
        }

        // Kind is not set here, so it keeps its default value.
        return new CameraAvailability(true, string.Empty, warnings);
    }

    /// <summary>
    /// Usable means the report says so and LocalServiceCanRead is anything but Denied, so any other
    /// access state does not block.
    /// </summary>
    internal static bool IsUsable(VirtualCameraRegistrationReport registration) =>
        registration.IsUsable && registration.LocalServiceCanRead != LocalServiceAccess.No;

    internal static string DescribeRegistration(VirtualCameraRegistrationReport registration)
    {
        // States outside the three named ones fall to the last arm, which still quotes Detail.
        return registration.State switch
        {
            VirtualCameraRegistrationState.NotRegistered => "the media source of the camera is not registered",
            VirtualCameraRegistrationState.FileMissing =>
                $"the media source of the camera is registered, but its file is missing ({registration.Detail})",
            VirtualCameraRegistrationState.Incomplete =>
                $"the registration of the media source of the camera is not usable ({registration.Detail})",
            _ => $"the media source of the camera cannot be used ({registration.Detail})"
        };
    }

    /// <summary>
    /// A refusal carries the reason, an empty warning array and the default Kind.
    /// </summary>
    private static CameraAvailability Refused(string reason) =>
        new(false, reason, Array.Empty<string>());
}
